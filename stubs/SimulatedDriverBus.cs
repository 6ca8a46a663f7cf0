// Stand-in for the lighting bus and the drivers on it: the real communication manager drives
// interface hardware and a driver, which these machines lack. Each node's memory banks are plain
// bytes, zero at first; every answer comes from what was written or loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommLayer;
using DeviceLayerInterface;
using NetworkLayout;

/// <summary>
/// A simulated driver bus: memory banks per node, a lock byte per bank, the command entries
/// received, and locations that answer successive reads with records in turn.
/// </summary>
public class SimulatedDriverBus : ICommunicationManager
{
    private const int BankSize = 256;

    private const int LockByteOffset = 2;

    private const byte UnlockCode = 0x55;

    private readonly Dictionary<NetworkNode, SortedDictionary<ushort, byte[]>> banks = new Dictionary<NetworkNode, SortedDictionary<ushort, byte[]>>();

    private readonly Dictionary<(NetworkNode, ushort, byte), List<byte[]>> records = new Dictionary<(NetworkNode, ushort, byte), List<byte[]>>();

    private readonly Dictionary<(NetworkNode, ushort, byte), int> recordReads = new Dictionary<(NetworkNode, ushort, byte), int>();

    /// <summary>
    /// The command entries received, in order.
    /// </summary>
    public List<(NetworkNode Node, ushort Entry, byte Command, byte[] Data)> CommandEntries { get; } = new List<(NetworkNode, ushort, byte, byte[])>();

    /// <summary>
    /// The banks that a node holds, by number.
    /// </summary>
    public SortedDictionary<ushort, byte[]> Banks(NetworkNode node)
    {
        if (!this.banks.TryGetValue(node, out var nodeBanks))
        {
            nodeBanks = this.banks[node] = new SortedDictionary<ushort, byte[]>();
        }

        return nodeBanks;
    }

    public byte[] Bank(NetworkNode node, ushort bank)
    {
        var nodeBanks = this.Banks(node);
        if (!nodeBanks.TryGetValue(bank, out var bytes))
        {
            bytes = nodeBanks[bank] = new byte[BankSize];
        }

        return bytes;
    }

    /// <summary>
    /// Gives a location a record that a read returns in turn with the others given there.
    /// </summary>
    public void AddRecord(NetworkNode node, ushort bank, byte offset, byte[] record)
    {
        var key = (node, bank, offset);
        if (!this.records.TryGetValue(key, out var list))
        {
            list = this.records[key] = new List<byte[]>();
        }

        list.Add(record);
    }

    /// <summary>
    /// Loads a device image: lines of numbers "bank offset byte ..." put the bytes into the bank;
    /// "record bank offset byte ..." adds a record; blank lines and lines from '#' on are skipped.
    /// </summary>
    public void Load(NetworkNode node, string path)
    {
        foreach (var line in File.ReadLines(path))
        {
            var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0)
            {
                continue;
            }

            var isRecord = words[0] == "record";
            var numbers = words.Skip(isRecord ? 1 : 0).Select(int.Parse).ToList();
            var bytes = numbers.Skip(2).Select(x => (byte)x).ToArray();
            if (isRecord)
            {
                this.AddRecord(node, (ushort)numbers[0], (byte)numbers[1], bytes);
            }
            else
            {
                bytes.CopyTo(this.Bank(node, (ushort)numbers[0]), numbers[1]);
            }
        }
    }

    public CommunicationMessage ReadMemoryBank(NetworkNode node, ushort bank, byte offset, byte length)
    {
        var key = (node, bank, offset);
        var data = new byte[length];
        if (this.records.TryGetValue(key, out var list))
        {
            this.recordReads.TryGetValue(key, out var reads);
            this.recordReads[key] = reads + 1;
            var record = list[reads % list.Count];
            Array.Copy(record, data, Math.Min(length, record.Length));
        }
        else
        {
            Array.Copy(this.Bank(node, bank), offset, data, 0, length);
        }

        return new CommunicationMessage(offset, data);
    }

    /// <summary>
    /// Writes the bytes unless the bank is locked; the lock byte itself can always be written.
    /// </summary>
    public void WriteMemoryBank(NetworkNode node, ushort bank, byte offset, byte[] data)
    {
        var bytes = this.Bank(node, bank);
        if (offset != LockByteOffset && bytes[LockByteOffset] != UnlockCode)
        {
            return;
        }

        data.CopyTo(bytes, offset);
    }

    public void WriteCommandEntry(NetworkNode node, ushort entry, byte command, byte[] data)
    {
        this.CommandEntries.Add((node, entry, command, (byte[])data.Clone()));
    }
}

/// <summary>
/// The properties of a simulated driver.
/// </summary>
public class SimulatedDriverProperties : IDeviceProperties
{
    public SimulatedDriverProperties(bool hasEnableSwitch)
    {
        this.HasEnableSwitch = hasEnableSwitch;
    }

    public bool HasEnableSwitch { get; }
}
