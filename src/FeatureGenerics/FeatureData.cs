/*
 * Holds a feature's values for saving to a file and loading them back: its id, id extension and
 * version, plus one table of values for each item, keyed by item name. The string constants are
 * format patterns whose numbered placeholders are filled in for error and validation messages.
 */
using System.Collections.Generic;
using System.Data;

namespace FeatureGenerics
{
    /// <summary>
    /// A feature's values as a file holds them: one table per item.
    /// </summary>
    public class FeatureData
    {
        public FeatureData(string featureId, string featureIdExtension, int featureVersion)
        {
            this.FeatureId = featureId;
            this.FeatureIdExtension = featureIdExtension;
            this.FeatureVersion = featureVersion;
        }

        public string FeatureId { get; }

        public string FeatureIdExtension { get; }

        public int FeatureVersion { get; }

        /// <summary>
        /// Starts empty. Tests look items up by their names, such as DimPeriod, and an invalid
        /// model saves with no items.
        /// </summary>
        public Dictionary<string, FeatureItemData> ItemData { get; } = new Dictionary<string, FeatureItemData>();
    }

    public class FeatureItemData
    {
        public string ItemName { get; set; }

        public DataTable FeatureData { get; set; }
    }

    /// <summary>
    /// The user's privileges, handed in by the host.
    /// </summary>
    public class PrivilegesData
    {
    }

    public static class FeatureGenericStrings
    {
        /// <summary>
        /// {0} takes the value's name and {1} the range.
        /// </summary>
        public const string Script_FeatureValueNotWithinRange = "{0} is not within the range {1}.";

        public const string DataHandler_Error_FeatureDataIsInvalid = "The data of feature {0} is not valid.";

        public const string DataHandler_Error_WhileLoadingFeatureValues = "The values of feature {0} could not be loaded.";

        public const string Validator_IncorrectModelProvided = "The model provided is not a {0} model.";
    }
}
