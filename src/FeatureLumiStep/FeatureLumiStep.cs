/*
 * Plugin and file handler for the LumiStep feature. The plugin class picks a script by id, builds
 * the view model, maps device properties onto it and creates the data handler. The handler moves
 * the enabled flag, dim period and dim level between the view model and FeatureData tables for
 * saving and loading. It also drives device reads and writes through a DynadimScriptHandler and
 * loads returned tables into the temporary model. The validator then checks the dim period against
 * the keys of LumiStepViewModelDefaults.Configurations.
 */
using CommLayer;
using DeviceLayerInterface;
using FeatureGenerics;
using FeatureGenerics.DataHandler;
using FeatureGenerics.Interfaces;
using FeatureGenerics.Scripts;
using FeatureGenerics.ViewModel;
using FeatureLumiStep;
using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Data;
using Utility;

namespace FeatureLumiStep
{
    public class FeatureLumiStep : IFeaturePlugin
    {
        public string FeatureId
        {
            get { return FeatureSet.LumiStep.FeatureId; }
        }

        /// <summary>
        /// Compares scriptId with three resolved literals in turn. Any other id returns null, so
        /// callers must handle a missing script. specialParametersObject is not used.
        /// </summary>
        public FeatureScript GetScript(string scriptId, ICommunicationManager commManager, object specialParametersObject = null)
        {
            if (scriptId == LiteralResolver.eq(36908))
            {
                return new DynadimScriptHandler(commManager);
            }

            if (scriptId == LiteralResolver.eq(36923))
            {
                return new SceneScheduleFeature(commManager);
            }

            if (scriptId == LiteralResolver.eq(36938))
            {
                return new DynadimmerSceneController(commManager);
            }

            return null;
        }

        /// <summary>
        /// featureId, readableName and specialParametersObject are ignored. The model always takes
        /// the LumiStep id and short name, and null is passed as its last argument.
        /// </summary>
        public FeatureViewModel GetViewModel(int featureVersion, string featureId = null, string readableName = null, object specialParametersObject = null)
        {
            return new LumiStepViewModel(FeatureSet.LumiStep.FeatureId, FeatureSet.LumiStep.ShortName, featureVersion, null);
        }

        public void InitializeViewModel(IDeviceProperties properties, FeatureViewModel viewModel, NetworkNode readNode)
        {
            LumiStepPropertiesMapper.ApplyPropertiesToViewModel(properties, viewModel, readNode);
        }

        /// <summary>
        /// featureSet and privilegesData are not used; the handler depends only on the view model.
        /// </summary>
        public FeatureDataHandlerBase GetDataHandler(FeatureViewModel viewModel, IFeatures featureSet = null, PrivilegesData privilegesData = null)
        {
            return new LumiStepDataHandler(viewModel);
        }
    }
}

/// <summary>
/// DataModel and TemporaryDataModel cast the base Model and TempModel to LumiStepViewModelData.
/// Every member that uses them therefore needs a model of that type, or the cast throws
/// InvalidCastException.
/// </summary>
internal class LumiStepDataHandler : FeatureDataHandlerBase, IFileDataHandler
{
    public LumiStepDataHandler(FeatureViewModel model) :
        base(model, FeatureSet.LumiStep)
    {
    }

    private LumiStepViewModelData DataModel
    {
        get { return (LumiStepViewModelData)base.Model; }
    }

    private LumiStepViewModelData TemporaryDataModel
    {
        get { return (LumiStepViewModelData)base.TempModel; }
    }

    public bool IsDataValidForSaving()
    {
        return base.Model.IsValid;
    }

    /// <summary>
    /// An invalid model raises an error message and returns a FeatureData that holds only its ids.
    /// With allowSaving false, the same empty FeatureData is returned without an error. Otherwise
    /// each value becomes a one-column, one-row DataTable named after its item and keyed by that
    /// name, which is the shape SetFeatureData reads back.
    /// </summary>
    public FeatureData GetFeatureData(bool allowSaving)
    {
        FeatureData featureData = new FeatureData(base.FeatureId, base.Model.FeatureIdExtension, base.Model.FeatureVersion);
        if (!base.Model.IsValid)
        {
            base.InvokeErrorMessage(string.Format(FeatureGenericStrings.DataHandler_Error_FeatureDataIsInvalid, base.FeatureId), null);
            return featureData;
        }
        if (allowSaving)
        {
            // The enabled item is written only when the model supports enabling; loading asks for
            // it on the same terms.
            if (base.Model.HasEnabled)
            {
                System.Data.DataTable enabledTable = new System.Data.DataTable(FeatureSet.LumiStep.Enabled);
                FeatureItemData enabledItem = new FeatureItemData();
                enabledItem.ItemName = FeatureSet.LumiStep.Enabled;
                enabledTable.Columns.Add(FeatureSet.LumiStep.Enabled, typeof(bool));
                enabledTable.Rows.Add(base.Model.FeatureEnabled);
                enabledItem.FeatureData = enabledTable;
                featureData.ItemData.Add(enabledItem.ItemName, enabledItem);
            }
            System.Data.DataTable dimPeriodTable = new System.Data.DataTable(FeatureSet.LumiStep.DimPeriod);
            dimPeriodTable.Columns.Add(FeatureSet.LumiStep.DimPeriod, typeof(int));
            dimPeriodTable.Rows.Add(DataModel.DimPeriod.Value);
            FeatureItemData dimPeriodItem = new FeatureItemData();
            dimPeriodItem.ItemName = FeatureSet.LumiStep.DimPeriod;
            dimPeriodItem.FeatureData = dimPeriodTable;
            featureData.ItemData.Add(dimPeriodItem.ItemName, dimPeriodItem);
            FeatureItemData dimLevelItem = new FeatureItemData();
            dimLevelItem.ItemName = FeatureSet.LumiStep.DimLevel;
            System.Data.DataTable dimLevelTable = new System.Data.DataTable(FeatureSet.LumiStep.DimLevel);
            dimLevelTable.Columns.Add(FeatureSet.LumiStep.DimLevel, typeof(int));
            dimLevelTable.Rows.Add(DataModel.DimLevel.Value);
            dimLevelItem.FeatureData = dimLevelTable;
            featureData.ItemData.Add(dimLevelItem.ItemName, dimLevelItem);
        }
        return featureData;
    }

    /// <summary>
    /// Dim period and dim level are required even when allowLoadingConfiguration is false. A
    /// missing item raises an error and returns null instead of a model.
    /// </summary>
    public FeatureViewModel SetFeatureData(FeatureData data, bool allowLoadingEnabled, bool allowLoadingConfiguration)
    {
        // Period and level must be present, and the enabled item too when it is to be loaded into a
        // model that supports enabling.
        if ((allowLoadingEnabled && base.Model.HasEnabled && !data.ItemData.ContainsKey(FeatureSet.LumiStep.Enabled)) || !data.ItemData.ContainsKey(FeatureSet.LumiStep.DimPeriod) || !data.ItemData.ContainsKey(FeatureSet.LumiStep.DimLevel))
        {
            base.InvokeErrorMessage(string.Format(FeatureGenericStrings.DataHandler_Error_WhileLoadingFeatureValues, base.FeatureId), null);
            return null;
        }
        // Changes go to a clone, so the handler's own model stays untouched; the caller gets the
        // new model and decides whether to use it.
        LumiStepViewModelData lumiStepViewModelData = (LumiStepViewModelData)base.Model.Clone();
        if (allowLoadingEnabled && base.Model.HasEnabled)
        {
            System.Data.DataTable enabledTable = data.ItemData[FeatureSet.LumiStep.Enabled].FeatureData;
            LoadEnabled(enabledTable, lumiStepViewModelData);
        }
        if (allowLoadingConfiguration)
        {
            System.Data.DataTable dimPeriodTable = data.ItemData[FeatureSet.LumiStep.DimPeriod].FeatureData;
            // Only the first row is read, so each table needs at least one row and a column typed
            // to unbox as int.
            lumiStepViewModelData.DimPeriod.Value = (int)dimPeriodTable.Rows[0][FeatureSet.LumiStep.DimPeriod];
            System.Data.DataTable dimLevelTable = data.ItemData[FeatureSet.LumiStep.DimLevel].FeatureData;
            lumiStepViewModelData.DimLevel.Value = (int)dimLevelTable.Rows[0][FeatureSet.LumiStep.DimLevel];
        }
        // Validation runs after all values are set, so the returned model carries fresh status for
        // the loaded values.
        lumiStepViewModelData.Validate();
        return lumiStepViewModelData;
    }

    /// <summary>
    /// The read and write methods cast base.Script to DynadimScriptHandler, so that script type
    /// must be assigned first. The feature name passed with each action is the same name
    /// HandleFeatureDataReceived later matches on.
    /// </summary>
    public override void ReadEnabled()
    {
        if (base.Model.HasEnabled)
        {
            DynadimScriptHandler script = (DynadimScriptHandler)base.Script;
            base.ExecuteReadWriteFunction(new Action(() => script.RefreshEnabledFeature(ReadNode)), FeatureSet.LumiStep.Enabled);
        }
    }

    public override void ReadConfiguration()
    {
        DynadimScriptHandler script = (DynadimScriptHandler)base.Script;
        // The configuration read asks for the whole Scenes feature, and LoadConfiguration takes
        // dim period and dim level from it.
        base.ExecuteReadWriteFunction(new Action(() => script.RefreshScenesFeature(ReadNode)), FeatureSet.LumiStep.Scenes);
    }

    public override void WriteEnabled()
    {
        if (base.Model.HasEnabled)
        {
            DynadimScriptHandler script = (DynadimScriptHandler)base.Script;
            base.ExecuteReadWriteFunction(new Action(() => script.SetEnabledState(DataModel.FeatureEnabled, WriteNode)), FeatureSet.LumiStep.Enabled);
        }
    }

    public override void WriteConfiguration()
    {
        DynadimScriptHandler script = (DynadimScriptHandler)base.Script;
        // The lambda reads DataModel when it runs, not when WriteConfiguration is called. Changes
        // made in between are therefore what gets written.
        base.ExecuteReadWriteFunction(new Action(() => script.RebuildScenes(DataModel.DimPeriod.Value, DataModel.DimLevel.Value, WriteNode)), FeatureSet.LumiStep.Scenes);
    }

    /// <summary>
    /// Results go into TemporaryDataModel, not Model. Data is fetched for any name, but only
    /// Enabled and Scenes are loaded; other names are ignored.
    /// </summary>
    public override void HandleFeatureDataReceived(string featureName)
    {
        System.Data.DataTable data = base.Script.GetData(featureName);
        if (featureName == FeatureSet.LumiStep.Enabled)
        {
            LoadEnabled(data, TemporaryDataModel);
            return;
        }
        if (featureName == FeatureSet.LumiStep.Scenes)
        {
            LoadConfiguration(data, TemporaryDataModel);
        }
    }

    /// <summary>
    /// The table must have the Enabled column and exactly one row. Anything else leaves the model
    /// unchanged without any error.
    /// </summary>
    private void LoadEnabled(System.Data.DataTable data, FeatureViewModel model)
    {
        if (data.Columns.Contains(FeatureSet.LumiStep.Enabled) && data.Rows.Count == 1)
        {
            model.FeatureEnabled = (bool)data.Rows[0][FeatureSet.LumiStep.Enabled];
        }
    }

    /// <summary>
    /// The first row supplies period, level and a success flag from a resolved column. An empty
    /// table resets both values to 0 and counts as a successful read. For example, a row whose flag
    /// is false sets RecoverableErrorDetectedDuringRead to true, while the period and level from
    /// that row are still kept.
    /// </summary>
    private void LoadConfiguration(System.Data.DataTable data, LumiStepViewModelData model)
    {
        bool readSucceeded = true;
        if (data.Rows.Count > 0)
        {
            model.DimPeriod.Value = (int)data.Rows[0][FeatureSet.LumiStep.DimPeriod];
            model.DimLevel.Value = (int)data.Rows[0][FeatureSet.LumiStep.DimLevel];
            readSucceeded = (bool)data.Rows[0][LiteralResolver.eq(36953)];
        }
        else
        {
            model.DimPeriod.Value = 0;
            model.DimLevel.Value = 0;
        }
        base.RecoverableErrorDetectedDuringRead = !readSucceeded;
    }
}

namespace FeatureLumiStep
{
    public static class LumiStepModelValidator
    {
        /// <summary>
        /// A model of another type throws ArgumentException. A model that is already invalid
        /// returns early, so its earlier status is kept and the dim period is not checked.
        /// Otherwise a DimPeriod value that is not a key of the defaults dictionary gets a status
        /// from ConstantLookup.et(2) and the message Strings.SceneLabel, while DimLevel is never
        /// checked here.
        /// </summary>
        internal static void ValidateModel(FeatureViewModel viewModel)
        {
            LumiStepViewModelData lumiStepViewModelData = viewModel as LumiStepViewModelData;
            if (lumiStepViewModelData == null)
            {
                string message = string.Format(FeatureGenericStrings.Validator_IncorrectModelProvided, LiteralResolver.eq(36966));
                throw new ArgumentException(message);
            }
            if (!lumiStepViewModelData.IsValid)
            {
                return;
            }
            Dictionary<int, string> dictionary = LumiStepViewModelDefaults.Configurations;
            if (!dictionary.ContainsKey(lumiStepViewModelData.DimPeriod.Value))
            {
                lumiStepViewModelData.DimPeriod.Status = (ParameterStatus)ConstantLookup.et(2);
                lumiStepViewModelData.DimPeriod.StatusMessage = Strings.SceneLabel;
            }
        }

        /// <summary>
        /// Forwards to ValidateModel, so both entry points apply the same check.
        /// </summary>
        internal static void ValidateViewModel(FeatureViewModel viewModel)
        {
            LumiStepModelValidator.ValidateModel(viewModel);
        }
    }
}
