using System;
using System.Collections.Generic;
using System.Data;
using CommLayer;
using CommLayerInterface;
using NetworkLayout;

namespace FeatureGenerics.Scripts
{
    /// <summary>
    /// Base of the device scripts: talks to the driver through the communication manager and
    /// keeps the data that it produces for each item.
    /// </summary>
    public abstract class FeatureScript
    {
        private const byte LockByteOffset = 2;

        private const byte UnlockCode = 0x55;

        private readonly Dictionary<string, DataTable> data = new Dictionary<string, DataTable>();

        protected FeatureScript(ICommunicationManager commManager)
        {
            this.CommManager = commManager;
        }

        /// <summary>
        /// Raised with the item's name when the script has produced data for it.
        /// </summary>
        public event Action<string> DataReceived;

        protected ICommunicationManager CommManager { get; }

        public abstract List<ushort> UsedMemoryBanks();

        /// <summary>
        /// The table that the script last produced for an item.
        /// </summary>
        public DataTable GetData(string featureName)
        {
            return this.data[featureName];
        }

        protected void SetData(string featureName, DataTable table)
        {
            this.data[featureName] = table;
            this.DataReceived?.Invoke(featureName);
        }

        protected void ReadMemoryBank(ushort bank, byte offset, byte length, Action<CommunicationMessage> onRead, NetworkNode node)
        {
            onRead(this.CommManager.ReadMemoryBank(node, bank, offset, length));
        }

        protected void WriteMemoryBank(ushort bank, byte offset, byte[] data, NetworkNode node)
        {
            this.CommManager.WriteMemoryBank(node, bank, offset, data);
        }

        protected void UnlockMemoryBank(ushort bank, NetworkNode node)
        {
            this.WriteMemoryBank(bank, LockByteOffset, new byte[] { UnlockCode }, node);
        }

        protected void LockMemoryBank(ushort bank, NetworkNode node)
        {
            this.WriteMemoryBank(bank, LockByteOffset, new byte[] { 0x00 }, node);
        }

        /// <param name="waitForAnswer">The caller goes on only once the driver took the entry; this
        /// layer hands each entry on before it returns, so that always holds.</param>
        protected void WriteCommandEntry(ushort entry, byte command, byte[] data, NetworkNode node, bool waitForAnswer)
        {
            this.CommManager.WriteCommandEntry(node, entry, command, data);
        }

        protected void QueueAction(Action action, string featureName, ReadWriteStatus status, NetworkNode node)
        {
            this.QueueActions(new List<Action> { action }, featureName, status, node);
        }

        /// <summary>
        /// Runs the actions in list order. Each read answers before the next action starts, so an
        /// action that queues more runs them before the rest of this list.
        /// </summary>
        protected void QueueActions(List<Action> actions, string featureName, ReadWriteStatus status, NetworkNode node)
        {
            foreach (var action in actions)
            {
                action();
            }
        }

        protected void QueueActionsToExistingSubQueue(List<Action> actions, string featureName, ReadWriteStatus status, NetworkNode node)
        {
            this.QueueActions(actions, featureName, status, node);
        }
    }
}
