/*
 * Enables these device-specific defaults when the XiLuoLpMode constant is positive.
 */
namespace FeatureLumiStep.LumiStepDefaults
{
    public class LumiStepXiLpDefaults : ILumiStepDeviceSpecificDefaults
    {
        /// <summary>
        /// Zero or negative values disable them.
        /// </summary>
        public bool Enabled => Utils.Constants.XiLuoLpMode > 0;
    }

}
