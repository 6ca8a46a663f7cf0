using System;
using System.Linq;
using System.Collections.Generic;

using CommLayer;
using CommLayerInterface;

using NetworkLayout;
using Utility;

using DeviceLayerInterface;

using FeatureDynadimmer;
using FeatureGenerics;

/// <summary>
/// Class for the implementation of the stepped dimming schedule device feature.
/// </summary>
internal class SceneScheduleFeature : DynadimScriptHandler
{
    /// <summary>
    /// Constructor for the SceneScheduleFeature class.
    /// </summary>
    /// <param name="commManager">Communication manager object for the feature.</param>
    internal SceneScheduleFeature(ICommunicationManager commManager)
        : base(commManager)
    { }

    /// <summary>
    /// Lists the memory banks used by the feature.
    /// </summary>
    /// <returns></returns>
    public override List<UInt16> UsedMemoryBanks()
    {
        // This single bank holds the general parameters, the scene count and all scene slots.
        return new List<ushort>() { (ushort)ConstantLookup.et(26) };
    }

    #region Protected Methods
    /// <summary>
    /// Resets the read state and starts reading the scenes from the device.
    /// </summary>
    /// <param name="node">The node of the device.</param>
    protected override void ReadSceneSchedule(NetworkNode node)
    {
        // Counters and the collection are reset before a new read. Otherwise responses from this
        // read would be compared against stale totals or appended to old scenes.
        this.ReceivedSceneCount = 0;
        this.SceneCount = 0;
        this.IsEnabled = true;
        this.Scenes.Clear();

        this.RequestSceneCount(node);
    }

    /// <summary>
    /// Validates the scenes built from the given dimming settings and queues their writing.
    /// </summary>
    /// <param name="dimPeriod">Dimming period used to build the scenes.</param>
    /// <param name="dimLevel">Dimming level used to build the scenes.</param>
    /// <param name="node">The node of the device.</param>
    protected override void ApplyDimSettings(int dimPeriod, int dimLevel, NetworkNode node)
    {
        List<DynadimScriptScene> scenes = this.CreateSceneSchedule(dimPeriod, dimLevel);

        foreach (var scene in scenes)
        {
            // Every scene is checked before the first write is queued, so one bad scene rejects
            // the whole schedule.
            if (scene.Fade != 0)
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Fade", "0"));
            }

            if (scene.DimLevel > ConstantLookup.et(5) || scene.DimLevel < 0)
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Dim Level", "[1-5]"));
            }

            if (scene.Hour != ConstantLookup.et(11) && scene.Hour != 0 && scene.Hour != ConstantLookup.et(4))
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Hour", "0 or 23 or 24"));
            }

            if (scene.Minute != 0)
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Minute", "0"));
            }
        }

        // The scenes are written later, when the queued action runs. Validation above throws
        // before anything is queued, so an invalid list writes nothing to the device.
        Action action = () => this.WriteScenesSorted(scenes, node);
        this.QueueAction(action, FeatureSet.LumiStep.Scenes, ReadWriteStatus.Write, node);
    }

    /// <summary>
    /// Writes the general parameters, the scene count and the scenes sorted by time.
    /// </summary>
    /// <param name="scenes">Scenes to be written to the device.</param>
    /// <param name="node">The node of the device.</param>
    protected void WriteScenesSorted(List<DynadimScriptScene> scenes, NetworkNode node)
    {
        int sceneNumber = 0;

        // First unlock the memory bank.
        this.UnlockMemoryBank((ushort)ConstantLookup.et(26), node);

        // The general parameters are always reset here to a zero midnight line with time reference
        // and override off, whatever the device held before.
        this.WriteMidnightLine(0, false, false, node);

        // The count is written before the scenes so the device knows how many slots are valid. The
        // cast keeps only the low byte of the count.
        this.WriteSceneCount(scenes.Count, node);

        // Sort the scenes by hour and by minute.
        var orderedScenes = scenes.OrderBy(x => x.Hour).ThenBy(x => x.Minute).ToList();

        // Queue the updating of the scenes
        while (sceneNumber < orderedScenes.Count)
        {
            this.WriteScene(orderedScenes[sceneNumber], sceneNumber, node);

            sceneNumber++;
        }

        // Locking must stay last; any write queued after it would hit a locked bank.
        this.LockMemoryBank((ushort)ConstantLookup.et(26), node);
    }

    /// <summary>
    /// Writes the midnight line, the time reference and the override enable to the device.
    /// </summary>
    /// <param name="midnightLine">Midnight line to be written to the device.</param>
    /// <param name="timeReference">Time reference to be written to the device.</param>
    /// <param name="overrideEnabled">Override enable to be written to the device.</param>
    /// <param name="node">The node of the device.</param>
    protected virtual void WriteMidnightLine(int midnightLine, bool timeReference, bool overrideEnabled, NetworkNode node)
    {
        // Write midnight line.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(3), Conversion.ToBigEndianByteArray((ushort)midnightLine), node);

        // Write time reference.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(4), new byte[1] { Convert.ToByte(timeReference) }, node);

        // Write curfew override enable.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(14), new byte[1] { Convert.ToByte(overrideEnabled) }, node);
    }

    /// <summary>
    /// Writes the number of scenes to the device.
    /// </summary>
    /// <param name="scenesCount">Number of scenes to be written to the device.</param>
    /// <param name="node">The node of the device.</param>
    protected virtual void WriteSceneCount(int scenesCount, NetworkNode node)
    {
        // Only one byte is written; a count above 255 would wrap.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(27), new byte[1] { (byte)scenesCount }, node);
    }

    /// <summary>
    /// Writes the scene parameters to the device.
    /// </summary>
    /// <param name="scene">Scene parameters to be written to the device.</param>
    /// <param name="sceneNumber">Scene number to be updated inside the device.</param>
    /// <param name="node">The node of the device.</param>
    protected virtual void WriteScene(DynadimScriptScene scene, int sceneNumber, NetworkNode node)
    {
        // Each scene occupies a fixed-size slot after the first scene address. ReadSceneAt uses
        // the same formula, so the two must stay in step. The sum is cast to byte when used, so it
        // must stay within one byte.
        int address = ConstantLookup.et(28) + sceneNumber * ConstantLookup.et(17);

        // Update scene hour.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)address, new byte[1] { (byte)scene.Hour }, node);

        // Update scene minute.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)(address + 1), new byte[1] { (byte)scene.Minute }, node);

        // Update scene dim level.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)(address + ConstantLookup.et(2)), new byte[1] { (byte)scene.DimLevel }, node);

        // Update scene fade.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)(address + ConstantLookup.et(7)), Conversion.ToBigEndianByteArray((ushort)scene.Fade), node);
    }

    /// <summary>
    /// Reads the number of scenes stored in the device.
    /// </summary>
    /// <param name="node">The node of the device.</param>
    protected virtual void RequestSceneCount(NetworkNode node)
    {
        // Get actual scene number.
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(27), 1, new Action<CommunicationMessage>((message) => this.HandleSceneCount(message, node)), node);
    }

    /// <summary>
    /// Reads the general parameters of the device.
    /// </summary>
    /// <param name="node">The node of the device.</param>
    protected virtual void ReadGeneralParameters(NetworkNode node)
    {
        // Get curfew override.
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(14), 1, new Action<CommunicationMessage>(this.OnOverrideRead), node);

        // Get time reference.
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(4), 1, new Action<CommunicationMessage>(this.ApplyTimeReference), node);

        // Get midnight line.
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(3), (byte)ConstantLookup.et(2), new Action<CommunicationMessage>(this.OnMidnightLineRead), node);
    }

    /// <summary>
    /// Reads the parameters of a scene from the device.
    /// </summary>
    /// <param name="sceneIndex">The index of the scene to be read.</param>
    /// <param name="node">The node of the device.</param>
    protected virtual void ReadSceneAt(int sceneIndex, NetworkNode node)
    {
        // Same slot formula as WriteScene; the whole slot is read in one request.
        int address = ConstantLookup.et(28) + sceneIndex * ConstantLookup.et(17);

        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)address, (byte)ConstantLookup.et(17), new Action<CommunicationMessage>(this.HandleSceneData), node);
    }
    #endregion//Protected Methods

    #region Read responses
    /// <summary>
    /// Keeps the enabled state only while the time reference is off, as WriteMidnightLine leaves it.
    /// </summary>
    /// <param name="message">Response message of the read operation.</param>
    private void ApplyTimeReference(CommunicationMessage message)
    {
        this.IsEnabled &= message.Data[0] == 0;
    }

    /// <summary>
    /// Stores the read scene count and queues the reads of the general parameters and the scenes.
    /// </summary>
    /// <param name="message">Response message of the read operation.</param>
    /// <param name="node">The node of the device.</param>
    private void HandleSceneCount(CommunicationMessage message, NetworkNode node)
    {
        // Only the first byte of the response holds the count.
        this.SceneCount = (int)message.Data[0];

        // Above this count nothing is queued, so no scene data arrives and BuildScenesFromSchedule
        // is never reached for this read.
        if (this.SceneCount > ConstantLookup.et(2))
        {
            return;
        }

        List<Action> actionList = new List<Action>();

        // General parameters are queued ahead of the scene reads in the same sub-queue, so they
        // are read first.
        actionList.Add(() => this.ReadGeneralParameters(node));

        int readNumber = 0;

        while (readNumber < this.SceneCount)
        {
            // Copy the loop counter so each queued read keeps its own index; capturing readNumber
            // directly would make every lambda read the final value.
            int sceneIndex = readNumber;
            actionList.Add(() => this.ReadSceneAt(sceneIndex, node));

            readNumber++;
        }

        // Queue the read of the scenes.
        this.QueueActionsToExistingSubQueue(actionList, FeatureSet.LumiStep.Scenes, ReadWriteStatus.Read, node);
    }

    /// <summary>
    /// Adds a read scene to the feature's collection.
    /// </summary>
    /// <param name="message">Response message of the read operation.</param>
    private void HandleSceneData(CommunicationMessage message)
    {
        int receivedScenes = this.ReceivedSceneCount;
        int sceneNumber;
        int fade;
        int hour;
        int dimLevel;
        int minute;

        // Counted before parsing, so the completion check below compares against the number of
        // responses received, including this one.
        this.ReceivedSceneCount = receivedScenes + 1;

        // Get scene number.
        sceneNumber = (message.Addr - ConstantLookup.et(28)) / ConstantLookup.et(17);

        // Get hour.
        hour = message.Data[0];

        // Get minute.
        minute = message.Data[1];

        // Get dim level.
        dimLevel = message.Data[ConstantLookup.et(2)];

        // Calculate the fade.
        fade = (message.Data[ConstantLookup.et(7)] << ConstantLookup.et(14)) + message.Data[ConstantLookup.et(3)];

        // Add scene to scenes collection.
        this.Scenes.Add(new DynadimScriptScene(fade, dimLevel, hour, minute, sceneNumber));

        // Check if all the scenes have been read.
        if (this.ReceivedSceneCount == this.SceneCount)
        {
            // Runs once, when the last expected response arrives. With a scene count of zero no
            // scene read is queued, so this is not reached.
            this.BuildScenesFromSchedule(this.Scenes, this.IsEnabled);
        }
    }
    #endregion
}
