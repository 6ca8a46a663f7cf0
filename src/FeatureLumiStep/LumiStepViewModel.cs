using System.Collections.Generic;
using System.Linq;
using FeatureGenerics.ViewModel;
using Utility;

namespace FeatureLumiStep
{
    /// <summary>
    /// The LumiStep values: a dim period in hours, a dim level in percent, and the enabled state.
    /// </summary>
    public class LumiStepViewModelData : FeatureViewModel
    {
        public LumiStepViewModelData(string featureId, string readableName, int featureVersion, string featureIdExtension)
            : base(featureId, readableName, featureVersion, featureIdExtension)
        {
            this.DimPeriod.Value = LumiStepViewModelDefaults.Configurations.Keys.First();
        }

        public FeatureParameter DimPeriod { get; private set; } = new FeatureParameter();

        public FeatureParameter DimLevel { get; private set; } = new FeatureParameter();

        public override bool IsValid
        {
            get { return this.DimPeriod.Status == ParameterStatus.Valid && this.DimLevel.Status == ParameterStatus.Valid; }
        }

        /// <summary>
        /// Marks both values valid, then lets the validator mark what it rejects.
        /// </summary>
        public void Validate()
        {
            this.DimPeriod.Status = ParameterStatus.Valid;
            this.DimPeriod.StatusMessage = null;
            this.DimLevel.Status = ParameterStatus.Valid;
            this.DimLevel.StatusMessage = null;
            LumiStepModelValidator.ValidateViewModel(this);
        }

        public override FeatureViewModel Clone()
        {
            var copy = (LumiStepViewModelData)base.Clone();
            copy.DimPeriod = this.DimPeriod.Copy();
            copy.DimLevel = this.DimLevel.Copy();
            return copy;
        }
    }

    /// <summary>
    /// The view model that the plug-in gives the host.
    /// </summary>
    public class LumiStepViewModel : LumiStepViewModelData
    {
        public LumiStepViewModel(string featureId, string readableName, int featureVersion, string featureIdExtension)
            : base(featureId, readableName, featureVersion, featureIdExtension)
        {
        }
    }

    public static class LumiStepViewModelDefaults
    {
        /// <summary>
        /// The supported dim periods in hours, each with its label.
        /// </summary>
        public static Dictionary<int, string> Configurations { get; } = new Dictionary<int, string>
        {
            { ConstantLookup.et(4), "6 h" },
            { ConstantLookup.et(11), "8 h" },
        };
    }

    public static class Strings
    {
        public const string SceneLabel = "The dim period is not supported.";
    }
}
