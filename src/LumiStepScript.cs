using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommLayer;
using FeatureDynadimmer;
using FeatureGenerics.Scripts;
using NetworkLayout;
using Utility;

/// <summary>
/// Base of the LumiStep device scripts: the calls that the data handler makes, and the LumiStep
/// schedule of two scenes that stands for a dim period and a dim level.
/// </summary>
internal abstract class LumiStepScript : FeatureScript
{
    protected LumiStepScript(ICommunicationManager commManager) : base(commManager)
    {
    }

    public void RefreshEnabledFeature(NetworkNode node)
    {
        this.ReadEnabledState(node);
    }

    public void RefreshScenesFeature(NetworkNode node)
    {
        this.ReadSceneSchedule(node);
    }

    public void SetEnabledState(bool enabled, NetworkNode node)
    {
        this.ApplyEnabledState(enabled, node);
    }

    public void RebuildScenes(int dimPeriod, int dimLevel, NetworkNode node)
    {
        this.ApplyDimSettings(dimPeriod, dimLevel, node);
    }

    /// <summary>
    /// Reads the enabled state from the device.
    /// </summary>
    protected abstract void ReadEnabledState(NetworkNode node);

    /// <summary>
    /// Reads the scenes from the device.
    /// </summary>
    protected abstract void ReadSceneSchedule(NetworkNode node);

    /// <summary>
    /// Writes the enabled state to the device.
    /// </summary>
    protected abstract void ApplyEnabledState(bool enabled, NetworkNode node);

    /// <summary>
    /// Writes the schedule of a dim period and a dim level to the device.
    /// </summary>
    protected abstract void ApplyDimSettings(int dimPeriod, int dimLevel, NetworkNode node);

    /// <summary>
    /// At midnight the driver dims to the level; after the period it goes back to full level.
    /// </summary>
    protected List<DynadimScriptScene> CreateSceneSchedule(int dimPeriod, int dimLevel)
    {
        return new List<DynadimScriptScene>
        {
            new DynadimScriptScene(0, dimLevel, 0, 0, 0),
            new DynadimScriptScene(0, ConstantLookup.et(5), dimPeriod, 0, 1),
        };
    }

    /// <summary>
    /// Produces the scenes item: the period and level of the schedule read, and whether the
    /// settings around it held the state that the schedule needs. No scenes give no row.
    /// </summary>
    protected void BuildScenesFromSchedule(List<DynadimScriptScene> scenes, bool isEnabled)
    {
        var table = new DataTable(FeatureSet.LumiStep.Scenes);
        table.Columns.Add(FeatureSet.LumiStep.DimPeriod, typeof(int));
        table.Columns.Add(FeatureSet.LumiStep.DimLevel, typeof(int));
        table.Columns.Add(LiteralResolver.eq(36953), typeof(bool));

        if (scenes.Count > 0)
        {
            var ordered = scenes.OrderBy(x => x.Hour).ToList();
            table.Rows.Add(ordered[ordered.Count - 1].Hour - ordered[0].Hour, ordered[0].DimLevel, isEnabled);
        }

        this.SetData(FeatureSet.LumiStep.Scenes, table);
    }

    /// <summary>
    /// Produces the enabled item.
    /// </summary>
    protected void AddEnabledRow(bool enabled)
    {
        var table = new DataTable(FeatureSet.LumiStep.Enabled);
        table.Columns.Add(FeatureSet.LumiStep.Enabled, typeof(bool));
        table.Rows.Add(enabled);

        this.SetData(FeatureSet.LumiStep.Enabled, table);
    }
}
