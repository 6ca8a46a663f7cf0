using DeviceLayerInterface;
using FeatureGenerics.ViewModel;
using FeatureLumiStep.LumiStepDefaults;
using NetworkLayout;

namespace FeatureLumiStep
{
    /// <summary>
    /// The defaults that depend on the kind of device.
    /// </summary>
    public interface ILumiStepDeviceSpecificDefaults
    {
        bool Enabled { get; }
    }

    internal static class LumiStepPropertiesMapper
    {
        /// <summary>
        /// Sets up a view model for the device: its enable switch and the starting enabled state.
        /// </summary>
        internal static void ApplyPropertiesToViewModel(IDeviceProperties properties, FeatureViewModel viewModel, NetworkNode readNode)
        {
            ILumiStepDeviceSpecificDefaults defaults = new LumiStepXiLpDefaults();
            viewModel.HasEnabled = properties.HasEnableSwitch;
            viewModel.FeatureEnabled = defaults.Enabled;
        }
    }
}
