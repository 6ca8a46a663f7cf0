namespace FeatureGenerics.ViewModel
{
    /// <summary>
    /// Base of a feature's view model.
    /// </summary>
    public abstract class FeatureViewModel
    {
        protected FeatureViewModel(string featureId, string readableName, int featureVersion, string featureIdExtension)
        {
            this.FeatureId = featureId;
            this.ReadableName = readableName;
            this.FeatureVersion = featureVersion;
            this.FeatureIdExtension = featureIdExtension;
        }

        public string FeatureId { get; }

        public string ReadableName { get; }

        public int FeatureVersion { get; }

        public string FeatureIdExtension { get; }

        /// <summary>
        /// Whether the device can switch the feature on and off.
        /// </summary>
        public bool HasEnabled { get; set; }

        public bool FeatureEnabled { get; set; }

        public abstract bool IsValid { get; }

        public virtual FeatureViewModel Clone()
        {
            return (FeatureViewModel)this.MemberwiseClone();
        }
    }

    public enum ParameterStatus
    {
        Valid = 0,
        Invalid = 2,
    }

    /// <summary>
    /// A number of the view model with its validation status.
    /// </summary>
    public class FeatureParameter
    {
        public int Value { get; set; }

        public ParameterStatus Status { get; set; }

        public string StatusMessage { get; set; }

        internal FeatureParameter Copy()
        {
            return (FeatureParameter)this.MemberwiseClone();
        }
    }
}
