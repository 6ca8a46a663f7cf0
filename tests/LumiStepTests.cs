/*
 * Runs the LumiStep plug-in against the simulated bus through a Host that wires the plug-in, view
 * model, data handler and script together as the example program does. Each test sets bank bytes
 * or adds records before it calls the handler. Every test builds its own Host, so bus state,
 * collected errors and the read model never carry over between tests. Reads are checked on the
 * handler's TempModel, writes on the bus's command entries and bank bytes, and saving and loading
 * through the handler seen as an IFileDataHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FeatureGenerics.DataHandler;
using FeatureGenerics.Interfaces;
using FeatureGenerics.ViewModel;
using FeatureLumiStep;
using NetworkLayout;
using Utility;
using Xunit;

public class LumiStepTests
{
    /// <summary>
    /// These index ScriptIds, in the same order as the device names in the example program.
    /// </summary>
    private const int Dynadim = 0, Schedule = 1, Controller = 2;

    private static readonly string[] ScriptIds = { LiteralResolver.eq(36908), LiteralResolver.eq(36923), LiteralResolver.eq(36938) };

    /// <summary>
    /// Joins the plug-in to the simulated bus as the host does.
    /// </summary>
    private sealed class Host
    {
        public readonly SimulatedDriverBus Bus = new SimulatedDriverBus();
        public readonly NetworkNode Node = new NetworkNode();
        public readonly List<string> Errors = new List<string>();
        public readonly LumiStepViewModelData Model;
        public readonly FeatureDataHandlerBase Handler;
        /// <summary>
        /// Picks which path HoldSchedule takes: loaded records for the dynadim script, a real write
        /// for the others.
        /// </summary>
        private readonly int script;

        /// <summary>
        /// The wiring order matches the example program; each error message raised is collected so
        /// tests can count them.
        /// </summary>
        public Host(int script, bool hasEnableSwitch = true)
        {
            this.script = script;
            IFeaturePlugin plugin = new FeatureLumiStep.FeatureLumiStep();
            this.Model = (LumiStepViewModelData)plugin.GetViewModel(1);
            plugin.InitializeViewModel(new SimulatedDriverProperties(hasEnableSwitch), this.Model, this.Node);
            this.Handler = plugin.GetDataHandler(this.Model);
            this.Handler.Script = plugin.GetScript(ScriptIds[script], this.Bus);
            this.Handler.ReadNode = this.Node;
            this.Handler.WriteNode = this.Node;
            this.Handler.ErrorMessage += (message, exception) => this.Errors.Add(message);
        }

        /// <summary>
        /// Values read from the device land in this clone, which leaves Model untouched.
        /// </summary>
        public LumiStepViewModelData Read => (LumiStepViewModelData)this.Handler.TempModel;

        public IFileDataHandler File => (IFileDataHandler)this.Handler;

        /// <summary>
        /// The bus creates a zeroed 256-byte bank on first use, so a test can set bytes before any
        /// read.
        /// </summary>
        public byte[] Bank(int bank) => this.Bus.Bank(this.Node, (ushort)bank);

        /// <summary>
        /// Writes without calling Validate first; an unsupported value shows up as one collected
        /// error.
        /// </summary>
        public void WriteConfiguration(int period, int level)
        {
            this.Model.DimPeriod.Value = period;
            this.Model.DimLevel.Value = level;
            this.Handler.WriteConfiguration();
        }

        /// <summary>
        /// Gives the driver a schedule of 8 hours at level 40. A dynadim driver gets it loaded with
        /// its settings as the schedule needs them, the scene window answering with the two
        /// records in turn, later hour first; the others get it written.
        /// </summary>
        public void HoldSchedule(byte hour = 8, byte minute = 0)
        {
            // These scripts keep scenes in bank 204 and relock it after writing, so a real write
            // is the simplest way to hold the schedule.
            if (this.script != Dynadim)
            {
                this.WriteConfiguration(8, 40);
                return;
            }

            // Byte 7 holds the scene count, here two, and a later test sets it to 1 and gets no
            // scenes. Byte 3 is a setting that the recoverable-error test breaks by setting it to
            // 0.
            this.Bank(202)[3] = 1;
            this.Bank(202)[7] = 2;
            // Records at offset 8 answer reads in turn: scene 1 at hour 8 with 39 16 (10000, high
            // byte first), then scene 0 at midnight with 15 160 (4000). Sorted by hour, the period
            // is 8 - 0 = 8 and the level comes from the midnight scene, 40.
            this.Bus.AddRecord(this.Node, 202, 8, new byte[] { 1, hour, minute, 39, 16, 0, 0 });
            this.Bus.AddRecord(this.Node, 202, 8, new byte[] { 0, 0, 0, 15, 160, 0, 0 });
        }
    }

    private class OtherModel : FeatureViewModel
    {
        public OtherModel() : base("other", "other", 1, null)
        {
        }

        public override bool IsValid => true;
    }

    [Fact]
    public void PluginGivesItsIdModelHandlerAndTheScriptOfEachDevice()
    {
        var plugin = new FeatureLumiStep.FeatureLumiStep();
        var bus = new SimulatedDriverBus();

        Assert.Equal(FeatureSet.LumiStep.FeatureId, plugin.FeatureId);
        var model = Assert.IsType<LumiStepViewModel>(plugin.GetViewModel(1));
        Assert.True(model.IsValid);
        Assert.IsAssignableFrom<IFileDataHandler>(plugin.GetDataHandler(model));
        Assert.IsType<DynadimScriptHandler>(plugin.GetScript(ScriptIds[Dynadim], bus));
        Assert.IsType<SceneScheduleFeature>(plugin.GetScript(ScriptIds[Schedule], bus));
        Assert.IsType<DynadimmerSceneController>(plugin.GetScript(ScriptIds[Controller], bus));
        // An id that matches no device gives null rather than throwing.
        Assert.Null(plugin.GetScript(LiteralResolver.eq(1), bus));
        Assert.Equal(new ushort[] { 202, 204, 204 }, ScriptIds.Select(id => plugin.GetScript(id, bus).UsedMemoryBanks().Single()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InitializeViewModelTakesTheSwitchFromTheDeviceAndTheStateFromTheDefaults(bool hasEnableSwitch)
    {
        var host = new Host(Dynadim, hasEnableSwitch);

        Assert.Equal(hasEnableSwitch, host.Model.HasEnabled);
        Assert.True(host.Model.FeatureEnabled);
    }

    /// <summary>
    /// Offset 3 of bank 201 holding 0xFE reads as disabled and 0x01 as enabled, so only the low bit
    /// counts. The read model starts at the opposite value to prove the read changed it.
    /// </summary>
    [Theory]
    [InlineData(Dynadim, 201, 3, 0xFE, false)]
    [InlineData(Dynadim, 201, 3, 0x01, true)]
    [InlineData(Controller, 204, 4, 0x01, true)]
    public void ReadEnabledTakesTheDevicesEnabledBit(int script, int bank, int offset, byte value, bool expected)
    {
        var host = new Host(script);
        host.Bank(bank)[offset] = value;
        host.Read.FeatureEnabled = !expected;

        host.Handler.ReadEnabled();

        Assert.Equal(expected, host.Read.FeatureEnabled);
    }

    [Fact]
    public void WriteEnabledSendsTheCommandOrWritesTheLockedBank()
    {
        var dynadim = new Host(Dynadim);
        var controller = new Host(Controller);
        var noSwitch = new Host(Dynadim, false);

        dynadim.Handler.WriteEnabled();
        controller.Handler.WriteEnabled();
        noSwitch.Handler.WriteEnabled();

        var entry = Assert.Single(dynadim.Bus.CommandEntries);
        // The dynadim driver gets one command entry: entry 200, command 1, data 1.
        Assert.Equal("200 1:1 1", $"{entry.Entry} {entry.Command}:{string.Join(" ", entry.Data)}");
        // The bus ignores writes to a locked bank other than to the lock byte, so this byte is
        // only 1 if the script unlocked the bank first. The next check shows the bank was locked
        // again afterwards.
        Assert.Equal(1, controller.Bank(204)[4]);
        Assert.NotEqual(0x55, controller.Bank(204)[2]);
        Assert.Empty(noSwitch.Bus.CommandEntries);
    }

    /// <summary>
    /// Offset -1 leaves the settings as HoldSchedule made them, so the read is clean. Every other
    /// row changes one setting byte: the schedule still reads as 8 h at 40, but the recoverable
    /// flag is set.
    /// </summary>
    [Theory]
    [InlineData(Dynadim, -1, 0, false)]
    [InlineData(Dynadim, 6, 1, true)]
    [InlineData(Dynadim, 3, 0, true)]
    [InlineData(Dynadim, 5, 1, true)]
    [InlineData(Schedule, -1, 0, false)]
    [InlineData(Schedule, 8, 1, true)]
    [InlineData(Schedule, 6, 1, true)]
    [InlineData(Schedule, 5, 1, true)]
    [InlineData(Controller, -1, 0, false)]
    [InlineData(Controller, 7, 0, true)]
    [InlineData(Controller, 7, 3, true)]
    [InlineData(Controller, 6, 1, true)]
    public void ReadConfigurationGivesTheScheduleAndFlagsSettingsThatBreakIt(int script, int offset, byte value, bool recoverable)
    {
        var host = new Host(script);
        host.HoldSchedule();
        if (offset >= 0)
        {
            host.Bank(script == Dynadim ? 202 : 204)[offset] = value;
        }

        host.Handler.ReadConfiguration();

        Assert.Equal((8, 40, recoverable), (host.Read.DimPeriod.Value, host.Read.DimLevel.Value, host.Handler.RecoverableErrorDetectedDuringRead));
    }

    [Fact]
    public void WriteConfigurationOnDynadimSendsSettingsThenScenesByHourWithTheLevelScaled()
    {
        var host = new Host(Dynadim);

        host.WriteConfiguration(6, 30);

        // Three setting commands come before the two scenes, which are sent in hour order. The
        // level is scaled by 100 and sent high byte first: 30 becomes 11 184 (3000) and full level
        // becomes 39 16 (10000). The second scene also carries hour 6 and scene number 1.
        Assert.Equal(
            new[] { "2:0", "3:0", "4:0 0", "5:0 0 11 184 0 0 0", "5:0 0 39 16 0 6 1" },
            host.Bus.CommandEntries.Select(x => x.Command + ":" + string.Join(" ", x.Data)));
    }

    [Theory]
    [InlineData(Schedule, 9, 10)]
    [InlineData(Controller, 8, 9)]
    public void WriteConfigurationWritesTheScenesIntoTheBankByHourAndLocksIt(int script, int countOffset, int firstSlot)
    {
        var host = new Host(script);
        // Bytes past the two scenes are preset to 7 to show that the write leaves them alone.
        host.Bank(204)[firstSlot + 10] = 7;
        host.Bank(204)[firstSlot + 11] = 7;

        host.WriteConfiguration(6, 30);

        var bank = host.Bank(204);
        Assert.Equal(2, bank[countOffset]);
        Assert.Equal(new byte[] { 7, 7 }, bank.Skip(firstSlot + 10).Take(2));
        // Scene slots start five bytes apart. Their first three bytes are 0 0 30 for the midnight
        // scene and 6 0 100 for the scene at hour 6.
        Assert.Equal(new byte[] { 0, 0, 30, 6, 0, 100 }, bank.Skip(firstSlot).Take(3).Concat(bank.Skip(firstSlot + 5).Take(3)));
        Assert.NotEqual(0x55, bank[2]);
        Assert.Empty(host.Errors);
    }

    /// <summary>
    /// 7 h is not among the supported periods (6 h and 8 h), and a level of 101 lies above 100.
    /// </summary>
    [Theory]
    [InlineData(Dynadim, 7, 40)]
    [InlineData(Dynadim, 6, 101)]
    [InlineData(Schedule, 7, 40)]
    [InlineData(Schedule, 6, 101)]
    public void WriteConfigurationOfAnUnsupportedPeriodOrLevelReportsAnErrorAndWritesNothing(int script, int period, int level)
    {
        var host = new Host(script);

        host.WriteConfiguration(period, level);

        Assert.Single(host.Errors);
        Assert.Empty(host.Bus.CommandEntries);
        Assert.All(host.Bank(204), x => Assert.Equal(0, x));
    }

    /// <summary>
    /// A new model starts at the first supported period, 6, with the feature enabled; only the
    /// level has to be set.
    /// </summary>
    [Fact]
    public void SaveGivesTheItemsOfAValidModelAndNoneOfAnInvalidOne()
    {
        var host = new Host(Dynadim);
        host.Model.DimLevel.Value = 40;

        var items = host.File.GetFeatureData(true).ItemData;
        Assert.True(host.File.IsDataValidForSaving());
        Assert.Equal(new object[] { true, 6, 40 }, new[] { "Enabled", "DimPeriod", "DimLevel" }.Select(x => items[x].FeatureData.Rows[0][x]));

        // Period 7 and then Validate makes the model invalid, so saving gives no items and reports
        // one error.
        host.Model.DimPeriod.Value = 7;
        host.Model.Validate();
        Assert.False(host.File.IsDataValidForSaving());
        Assert.Empty(host.File.GetFeatureData(true).ItemData);
        Assert.Single(host.Errors);
    }

    /// <summary>
    /// The loaded model is a validated copy: period 7 comes back invalid while host.Model keeps its
    /// values.
    /// </summary>
    [Fact]
    public void LoadGivesAValidatedCopyAndRejectsAFileMissingAnItem()
    {
        var host = new Host(Dynadim);
        var data = host.File.GetFeatureData(true);
        data.ItemData["DimPeriod"].FeatureData.Rows[0][0] = 7;
        data.ItemData["Enabled"].FeatureData.Rows[0][0] = false;

        var loaded = (LumiStepViewModelData)host.File.SetFeatureData(data, true, true);

        Assert.Equal((7, false, false), (loaded.DimPeriod.Value, loaded.FeatureEnabled, loaded.IsValid));
        Assert.Equal((6, true, true), (host.Model.DimPeriod.Value, host.Model.FeatureEnabled, host.Model.IsValid));

        // Without the Enabled item, loading still works when enabled loading is off and gives null
        // when it is on.
        data.ItemData.Remove("Enabled");
        Assert.Equal(7, ((LumiStepViewModelData)host.File.SetFeatureData(data, false, true)).DimPeriod.Value);
        Assert.Null(host.File.SetFeatureData(data, true, true));
        Assert.Single(host.Errors);
    }

    [Fact]
    public void AFileSavedFromAModelWithoutTheEnableSwitchLoadsBack()
    {
        var host = new Host(Dynadim, false);
        host.Model.DimLevel.Value = 40;

        var loaded = (LumiStepViewModelData)host.File.SetFeatureData(host.File.GetFeatureData(true), true, true);

        Assert.Equal(40, loaded.DimLevel.Value);
        Assert.Empty(host.Errors);
    }

    /// <summary>
    /// ValidateModel does not reset statuses; here a fresh model starts valid. Period 0 is marked
    /// invalid with the unsupported-period message, and a model of another type throws.
    /// </summary>
    [Fact]
    public void ValidatorMarksAnUnsupportedPeriodAndRejectsAnotherModelType()
    {
        var model = new LumiStepViewModel("id", "name", 1, null);
        model.DimPeriod.Value = 8;
        LumiStepModelValidator.ValidateModel(model);
        Assert.True(model.IsValid);

        model.DimPeriod.Value = 0;
        LumiStepModelValidator.ValidateModel(model);
        Assert.Equal((ParameterStatus.Invalid, Strings.SceneLabel), (model.DimPeriod.Status, model.DimPeriod.StatusMessage));
        Assert.Throws<ArgumentException>(() => LumiStepModelValidator.ValidateModel(new OtherModel()));
    }

    /// <summary>
    /// A record with hour or minute 255 is skipped but still counts as one of the two reads. Only
    /// the midnight scene is left, so the period is 0 - 0 = 0 and the level 40.
    /// </summary>
    [Theory]
    [InlineData(255, 0)]
    [InlineData(8, 255)]
    public void DynadimSkipsAnUnusedSceneRecordYetCountsIt(byte hour, byte minute)
    {
        var host = new Host(Dynadim);
        host.HoldSchedule(hour, minute);

        host.Handler.ReadConfiguration();

        Assert.Equal((0, 40), (host.Read.DimPeriod.Value, host.Read.DimLevel.Value));
    }

    /// <summary>
    /// A count the driver rejects leaves the read model at its defaults, period 6 and level 0. The
    /// controller accepts a count of 1 and reads only the midnight slot, giving period 0 and level
    /// 40.
    /// </summary>
    [Theory]
    [InlineData(Dynadim, 202, 7, 1, false)]
    [InlineData(Schedule, 204, 9, 3, false)]
    [InlineData(Controller, 204, 8, 1, true)]
    public void ScenesAreReadOnlyForAStoredCountTheDeviceAccepts(int script, int bank, int countOffset, byte count, bool read)
    {
        var host = new Host(script);
        host.HoldSchedule();
        host.Bank(bank)[countOffset] = count;
        host.Handler.ReadConfiguration();

        Assert.Equal(read ? (0, 40) : (6, 0), (host.Read.DimPeriod.Value, host.Read.DimLevel.Value));
    }
}
