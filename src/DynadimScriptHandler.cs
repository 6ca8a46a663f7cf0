/*
 * Reads and writes a node's dimming scene schedule through memory-bank reads and command-entry
 * writes. A read begins in ReadSceneSchedule, which resets the shared counters, scene list and
 * IsEnabled flag and then reads the scene count. OnSceneCountRead then queues reads of the
 * time-based, override and midnight-line flags, followed by one scene read per counted scene. Each
 * flag handler can only clear IsEnabled, and the scene reply that brings ReceivedSceneCount up to
 * SceneCount passes the collected scenes to BuildScenesFromSchedule. A write checks every scene
 * first, then queues the flag writes ahead of the scenes sorted by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayer;
using CommLayerInterface;
using FeatureDynadimmer;
using FeatureGenerics;
using NetworkLayout;
using Utility;

internal class DynadimScriptHandler : LumiStepScript
{
    internal DynadimScriptHandler(ICommunicationManager commManager) : base(commManager)
    {
        Scenes = new List<DynadimScriptScene>();
    }

    /// <summary>
    /// Collects scenes decoded by OnSceneRead during one schedule read.
    /// </summary>
    protected List<DynadimScriptScene> Scenes { get; set; }

    protected int SceneCount { get; set; }

    /// <summary>
    /// Counts every scene reply, including skipped empty slots, so the completion check still
    /// matches SceneCount when some slots are dropped.
    /// </summary>
    protected int ReceivedSceneCount { get; set; }

    /// <summary>
    /// Set to true at the start of a read; the three flag handlers combine into it with &amp;=, so
    /// any one of them can turn it off but none can turn it back on.
    /// </summary>
    protected bool IsEnabled { get; set; }

    public override List<ushort> UsedMemoryBanks()
    {
        return new List<ushort> { (ushort)ConstantLookup.et(8) };
    }

    protected override void ReadEnabledState(NetworkNode node)
    {
        ReadMemoryBank((ushort)ConstantLookup.et(9), (byte)ConstantLookup.et(10), 0x01, (m) => OnEnabledRead(m), node);
    }

    protected override void ReadSceneSchedule(NetworkNode node)
    {
        // The counters, flag and list must be reset here, or a second read would append to stale
        // scenes and the completion count would never match.
        ReceivedSceneCount = 0;
        SceneCount = 0;
        IsEnabled = true;

        Scenes.Clear();

        QueueReadSceneCount(node);
    }

    protected override void ApplyDimSettings(int dimPeriod, int dimLevel, NetworkNode node)
    {
        var scenes = CreateSceneSchedule(dimPeriod, dimLevel);

        var onGetQueue = new List<Action>();

        foreach (var scene in scenes)
        {
            // Every scene is checked before any write is queued, so one invalid scene throws and
            // nothing is sent.
            if (scene.Fade != 0)
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Fade", "FadeTime"));
            }

            if (scene.DimLevel > ConstantLookup.et(5) || scene.DimLevel < 0)
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "DimLevel", "DimLevel"));
            }

            if (scene.Hour != ConstantLookup.et(11) && scene.Hour != 0 && scene.Hour != ConstantLookup.et(4))
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Period", "TimeOfDay"));
            }

            if (scene.Minute != 0)
            {
                throw new ArgumentException(string.Format(FeatureGenericStrings.Script_FeatureValueNotWithinRange, "Minutes", "TimeOfDay"));
            }
        }

        // These flag writes are queued ahead of the scene writes.
        onGetQueue.Add(() => WriteOverride(false, node));
        onGetQueue.Add(() => WriteTimeBased(false, node));
        onGetQueue.Add(() => WriteMidnightLine(0, node));

        // Sorting happens before the closures are built, so scene index i follows time-of-day
        // order.
        scenes = scenes.OrderBy(x => x.Hour).ThenBy(x => x.Minute).ToList();

        for (var i = 0; i < scenes.Count; i++)
        {
            // A C# for-loop shares one variable across iterations, so without this copy every
            // closure would see the final value of i.
            var i2 = i;

            onGetQueue.Add(() => WriteScene(scenes[i2], i2, node));
        }

        QueueActions(onGetQueue, FeatureSet.LumiStep.Scenes, (CommLayerInterface.ReadWriteStatus)ConstantLookup.et(3), node);
    }

    protected override void ApplyEnabledState(bool enabled, NetworkNode node)
    {
        byte[] data;

        var newState = (byte)(enabled ? 0x01 : 0x00);

        data = new byte[ConstantLookup.et(2)];
        data[0] = newState;
        data[1] = (byte)ConstantLookup.et(12);

        WriteCommandEntry((ushort)ConstantLookup.et(13), 0x01, data, node, true);
    }

    protected void OnMidnightLineRead(CommunicationMessage message)
    {
        // Joins the two bytes big-endian: bytes 0x00,0x00 give 0 and keep the flag, while
        // 0x01,0x00 give 256 and clear it.
        IsEnabled &= ((message.Data[0] << 8) | message.Data[1]) == 0;
    }

    protected void OnOverrideRead(CommunicationMessage message)
    {
        // Convert.ToBoolean on a byte is true for any nonzero value.
        var overrideState = Convert.ToBoolean(message.Data[0]);

        IsEnabled &= overrideState == false;
    }

    protected void OnTimeBasedRead(CommunicationMessage message)
    {
        var timeBased = Convert.ToBoolean(message.Data[0]);

        IsEnabled &= timeBased == true;
    }

    private void WriteScene(DynadimScriptScene scene, int sceneNumber, NetworkNode node)
    {
        var data = new byte[ConstantLookup.et(15)];

        // Fade and the scaled DimLevel are each stored as two big-endian bytes, and the remaining
        // fields as one byte each. The masks drop higher bits, so a value above 255 wraps.
        data[0] = (byte)((scene.Fade >> 8) & 0xFF);
        data[1] = (byte)(scene.Fade & 0xFF);
        data[ConstantLookup.et(2)] = (byte)((scene.DimLevel * ConstantLookup.et(5) >> 8) & 0xFF);
        data[ConstantLookup.et(7)] = (byte)((scene.DimLevel * ConstantLookup.et(5)) & 0xFF);
        data[ConstantLookup.et(3)] = (byte)(scene.Minute & 0xFF);
        data[ConstantLookup.et(17)] = (byte)(scene.Hour & 0xFF);
        data[ConstantLookup.et(4)] = (byte)(sceneNumber & 0xFF);

        WriteCommandEntry((ushort)ConstantLookup.et(13), (byte)ConstantLookup.et(18), data, node, true);
    }

    private void WriteMidnightLine(int midnightLine, NetworkNode node)
    {
        // For example, 300 splits into high 0x01 and low 0x2C.
        var high = (byte)((midnightLine >> 8) & 0xFF);
        var low = (byte)midnightLine;

        var data = new byte[ConstantLookup.et(2)];
        data[0] = high;
        data[1] = low;

        WriteCommandEntry((ushort)ConstantLookup.et(13), (byte)ConstantLookup.et(19), data, node, true);
    }

    private void WriteTimeBased(bool timeBased, NetworkNode node)
    {
        var data = new byte[1];

        // A new array is zero-filled, so false sends 0x00.
        if (timeBased)
        {
            data[0] = 0x01;
        }

        WriteCommandEntry((ushort)ConstantLookup.et(13), (byte)ConstantLookup.et(20), data, node, true);
    }

    private void WriteOverride(bool overrideEnabled, NetworkNode node)
    {
        var data = new byte[1];
        data[0] = (byte)(overrideEnabled ? 0x01 : 0x00);

        WriteCommandEntry((ushort)ConstantLookup.et(13), (byte)ConstantLookup.et(21), data, node, true);
    }

    private void QueueReadTimeBased(NetworkNode node)
    {
        ReadMemoryBank((ushort)ConstantLookup.et(8), (byte)ConstantLookup.et(22), 0x01, (m) => OnTimeBasedRead(m), node);
    }

    private void QueueReadOverride(NetworkNode node)
    {
        ReadMemoryBank((ushort)ConstantLookup.et(8), (byte)ConstantLookup.et(23), 0x01, (m) => OnOverrideRead(m), node);
    }

    private void QueueReadMidnightLine(NetworkNode node)
    {
        ReadMemoryBank((ushort)ConstantLookup.et(8), (byte)ConstantLookup.et(3), (byte)ConstantLookup.et(2), (m) => OnMidnightLineRead(m), node);
    }

    private void OnEnabledRead(CommunicationMessage message)
    {
        // Only the bits selected by the looked-up mask decide the state.
        AddEnabledRow((message.Data[0] & ConstantLookup.et(24)) > 0);
    }

    private void OnSceneCountRead(CommunicationMessage message, NetworkNode node)
    {
        // SceneCount is stored even when the check below stops the rest of the read.
        SceneCount = message.Data[0];

        if (message.Data[0] != ConstantLookup.et(2))
        {
            return;
        }

        var actions = new List<Action>();

        actions.Add(() => QueueReadTimeBased(node));
        actions.Add(() => QueueReadOverride(node));
        actions.Add(() => QueueReadMidnightLine(node));

        // The same delegate is added once per scene, and each call issues another read whose reply
        // goes to OnSceneRead.
        Action readScene = () => QueueReadSceneMessage(node);

        for (var offset = 0; offset < SceneCount; offset++)
        {
            actions.Add(readScene);
        }

        QueueActionsToExistingSubQueue(actions, FeatureSet.LumiStep.Scenes, (CommLayerInterface.ReadWriteStatus)ConstantLookup.et(2), node);
    }

    private void OnSceneRead(CommunicationMessage message)
    {
        ReceivedSceneCount++;

        int sceneNumber = message.Data[0];
        int hour = message.Data[1];
        int minute = message.Data[ConstantLookup.et(2)];
        // Reverses the scaling in WriteScene. Integer division truncates, so a raw value that is
        // not an exact multiple rounds down.
        int dimLevel = ((message.Data[ConstantLookup.et(7)] << 8) + message.Data[ConstantLookup.et(3)]) / ConstantLookup.et(5);
        int fade = (message.Data[ConstantLookup.et(17)] << 8) + message.Data[ConstantLookup.et(4)];

        // Slots whose hour or minute equals the marker value are treated as empty and left out,
        // but they were already counted above.
        if (hour != ConstantLookup.et(25) && minute != ConstantLookup.et(25))
        {
            Scenes.Add(new DynadimScriptScene(fade, dimLevel, hour, minute, sceneNumber));
        }

        // The schedule is built only on the reply that makes the counts equal, so a later extra
        // reply would not build it again.
        if (ReceivedSceneCount != SceneCount)
        {
            return;
        }

        BuildScenesFromSchedule(Scenes, IsEnabled);
    }

    private void QueueReadSceneMessage(NetworkNode node)
    {
        ReadMemoryBank((ushort)ConstantLookup.et(8), 0x08, (byte)ConstantLookup.et(15), (m) => OnSceneRead(m), node);
    }

    private void QueueReadSceneCount(NetworkNode node)
    {
        // The reply's first byte becomes SceneCount in OnSceneCountRead, which the node is passed
        // along to for queuing follow-up reads.
        ReadMemoryBank((ushort)ConstantLookup.et(8), (byte)ConstantLookup.et(15), 0x01, (m) => OnSceneCountRead(m, node), node);
    }
}
