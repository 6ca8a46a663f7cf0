using System;
using FeatureGenerics.Scripts;
using FeatureGenerics.ViewModel;
using NetworkLayout;
using Utility;

namespace FeatureGenerics.DataHandler
{
    /// <summary>
    /// Base of a feature's data handler: moves the view model's values to and from a device
    /// through the script that the host hands in.
    /// </summary>
    public abstract class FeatureDataHandlerBase
    {
        private FeatureScript script;

        protected FeatureDataHandlerBase(FeatureViewModel model, FeatureNames feature)
        {
            this.Model = model;
            this.TempModel = model.Clone();
            this.FeatureId = feature.FeatureId;
        }

        /// <summary>
        /// Raised with a message, and the exception where there is one, when an error is detected.
        /// </summary>
        public event Action<string, Exception> ErrorMessage;

        public FeatureViewModel Model { get; }

        /// <summary>
        /// The model that values read from the device land in.
        /// </summary>
        public FeatureViewModel TempModel { get; }

        public string FeatureId { get; }

        public NetworkNode ReadNode { get; set; }

        public NetworkNode WriteNode { get; set; }

        public bool RecoverableErrorDetectedDuringRead { get; protected set; }

        /// <summary>
        /// The script that talks to the device; the handler hears of each item it produces.
        /// </summary>
        public FeatureScript Script
        {
            get { return this.script; }
            set
            {
                this.script = value;
                this.script.DataReceived += this.HandleFeatureDataReceived;
            }
        }

        public abstract void ReadEnabled();

        public abstract void ReadConfiguration();

        public abstract void WriteEnabled();

        public abstract void WriteConfiguration();

        public abstract void HandleFeatureDataReceived(string featureName);

        protected void InvokeErrorMessage(string message, Exception exception)
        {
            this.ErrorMessage?.Invoke(message, exception);
        }

        /// <summary>
        /// Runs a read or write of an item; an exception it throws reaches the host as an error.
        /// </summary>
        protected void ExecuteReadWriteFunction(Action action, string featureName)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                this.InvokeErrorMessage(featureName + ": " + exception.Message, exception);
            }
        }
    }
}
