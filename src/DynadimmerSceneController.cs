/*
 * Reads and writes a node's dimming-scene schedule and enabled flag, all kept in one memory bank
 * and reached through the base class's memory-bank read and write calls. Writes go straight to
 * fixed offsets in that bank. Reads are asynchronous and finish in callbacks. Reading the scene
 * count queues a read of the general parameters and one read per scene. Each scene reply is added
 * to Scenes, and the schedule is built once the number of replies equals SceneCount.
 */
using System;
using Utility;
using CommLayer;
using CommLayerInterface;
using NetworkLayout;
using System.Collections.Generic;
using FeatureDynadimmer;

class DynadimmerSceneController : SceneScheduleFeature
{
    internal DynadimmerSceneController(ICommunicationManager commManager) : base(commManager)
    {
    }
    protected override void ApplyEnabledState(bool enabled, NetworkNode node)
    {
        // The bank is unlocked before the flag byte is written and locked again afterwards, in
        // that order.
        this.UnlockMemoryBank((ushort)ConstantLookup.et(26), node);
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(3), new byte[] {
      Convert.ToByte(enabled)
  }, node);
        this.LockMemoryBank((ushort)ConstantLookup.et(26), node);
    }
    protected override void ReadEnabledState(NetworkNode node)
    {
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(3), (byte)ConstantLookup.et(0), new Action<CommunicationMessage>(this.OnEnabledRead), node);
    }
    protected override void WriteMidnightLine(int midnightLine, bool timeReference, bool overrideEnabled, NetworkNode node)
    {
        // The midnight line is stored as a big-endian 16-bit value, so it must fit in a ushort.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(17), Conversion.ToBigEndianByteArray((ushort)midnightLine), node);
        // The flags byte is the sum of two parts, one chosen by timeReference and one by
        // overrideEnabled.
        var flags = timeReference ? ConstantLookup.et(0) : ConstantLookup.et(1);
        flags += !overrideEnabled ? ConstantLookup.et(2) : ConstantLookup.et(1);
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(15), new byte[] {
      (byte)flags
  }, node);
    }
    protected override void WriteSceneCount(int scenesCount, NetworkNode node)
    {
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(14), new byte[] {
      (byte)scenesCount
  }, node);
    }
    protected override void WriteScene(DynadimScriptScene scene, int sceneNumber, NetworkLayout.NetworkNode node)
    {
        // Each scene has a fixed-size slot: scene index 2 starts at the base offset plus two slot
        // strides. ReadSceneAt and OnSceneRead use the same formula.
        var address = ConstantLookup.et(27) + sceneNumber * ConstantLookup.et(17);
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)address, new byte[] {
    (byte)scene.Hour
  }, node);
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)(address + ConstantLookup.et(0)), new byte[] {
    (byte)scene.Minute
  }, node);
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)(address + ConstantLookup.et(2)), new byte[] {
    (byte)scene.DimLevel
  }, node);
        // The fade is written big-endian after the hour, minute and dim level bytes, and
        // OnSceneRead rebuilds it from two reply bytes.
        this.WriteMemoryBank((ushort)ConstantLookup.et(26), (byte)(address + ConstantLookup.et(7)), Conversion.ToBigEndianByteArray((ushort)scene.Fade), node);
    }
    protected override void RequestSceneCount(NetworkNode node)
    {
        // The callback only receives the message, so the lambda captures node to pass on to
        // OnSceneCountRead.
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(14), (byte)ConstantLookup.et(0), new Action<CommunicationMessage>(message =>
        {
            this.OnSceneCountRead(message, node);
        }), node);
    }
    protected override void ReadGeneralParameters(NetworkNode node)
    {
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(17), (byte)ConstantLookup.et(2), new Action<CommunicationMessage>(this.OnMidnightLineRead), node);
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)ConstantLookup.et(15), (byte)ConstantLookup.et(0), new Action<CommunicationMessage>(this.OnStatusFlagsRead), node);
    }
    protected override void ReadSceneAt(int sceneIndex, NetworkNode node)
    {
        var address = ConstantLookup.et(27) + sceneIndex * ConstantLookup.et(17);
        this.ReadMemoryBank((ushort)ConstantLookup.et(26), (byte)address, (byte)ConstantLookup.et(17), new Action<CommunicationMessage>(this.OnSceneRead), node);
    }
    private void OnEnabledRead(CommunicationMessage message)
    {
        this.AddEnabledRow(message.Data[ConstantLookup.et(1)] > ConstantLookup.et(1));
    }
    private void OnStatusFlagsRead(CommunicationMessage message)
    {
        var timeReference = Convert.ToBoolean(message.Data[ConstantLookup.et(1)] & ConstantLookup.et(0));
        var overrideEnabled = (Convert.ToBoolean(message.Data[ConstantLookup.et(1)] & ConstantLookup.et(2)) ? 1 : 0) == ConstantLookup.et(1);
        // Because this is a bitwise AND with the current IsEnabled, these flags can clear
        // IsEnabled but can never set it.
        this.IsEnabled = ((this.IsEnabled ? 1 : 0) & (timeReference ? ConstantLookup.et(1) : ((overrideEnabled ? 1 : 0) == ConstantLookup.et(1) ? 1 : 0))) != 0;
    }
    private void OnSceneRead(CommunicationMessage message)
    {
        // The count goes up before the comparison, so the scene whose reply reaches SceneCount
        // triggers the build. If fewer replies arrive, the build never happens.
        this.ReceivedSceneCount = this.ReceivedSceneCount + ConstantLookup.et(0);
        // This reverses the slot formula: subtracting the base offset and dividing by the stride
        // recovers the scene index.
        var sceneNumber = (message.Addr - ConstantLookup.et(27)) / ConstantLookup.et(17);
        this.Scenes.Add(new DynadimScriptScene((message.Data[ConstantLookup.et(7)] << ConstantLookup.et(14)) + message.Data[ConstantLookup.et(3)], message.Data[ConstantLookup.et(2)], message.Data[ConstantLookup.et(1)], message.Data[ConstantLookup.et(0)], sceneNumber));
        if (this.ReceivedSceneCount == this.SceneCount)
        {
            this.BuildScenesFromSchedule(this.Scenes, this.IsEnabled);
        }
    }
    private void OnSceneCountRead(CommunicationMessage message, NetworkNode node)
    {
        this.SceneCount = (int)message.Data[ConstantLookup.et(1)];
        // Above this limit no reads are queued at all, so OnSceneRead never runs and no schedule
        // is built.
        if (this.SceneCount > ConstantLookup.et(2))
            return;
        var actions = new List<Action>();
        actions.Add(() =>
        {
            this.ReadGeneralParameters(node);
        });
        for (int i = ConstantLookup.et(1); i < this.SceneCount; i += ConstantLookup.et(0))
        {
            // A copy is needed because a C# for-loop variable is shared across iterations. Without
            // it, every lambda would read the final value of i.
            var sceneIndex = i;
            actions.Add(() =>
            {
                this.ReadSceneAt(sceneIndex, node);
            });
        }
        // The general-parameter read is queued first, followed by the scene reads in index order.
        this.QueueActionsToExistingSubQueue(actions, FeatureSet.LumiStep.Scenes, (ReadWriteStatus)ConstantLookup.et(2), node);
    }
}
