using NetworkLayout;

namespace NetworkLayout
{
    /// <summary>
    /// A device on the bus. The communication manager tells devices apart by this object.
    /// </summary>
    public class NetworkNode
    {
    }
}

namespace CommLayer
{
    /// <summary>
    /// The program's access to the drivers on the bus; the host hands it to the plug-in.
    /// </summary>
    public interface ICommunicationManager
    {
        /// <summary>
        /// Reads <paramref name="length"/> bytes of a memory bank, starting at an offset.
        /// </summary>
        CommunicationMessage ReadMemoryBank(NetworkNode node, ushort bank, byte offset, byte length);

        /// <summary>
        /// Writes bytes to a memory bank, starting at an offset.
        /// </summary>
        void WriteMemoryBank(NetworkNode node, ushort bank, byte offset, byte[] data);

        /// <summary>
        /// Writes a command with its data to a command entry of the driver.
        /// </summary>
        void WriteCommandEntry(NetworkNode node, ushort entry, byte command, byte[] data);
    }

    /// <summary>
    /// The answer to a read: the offset that was read and the bytes found there.
    /// </summary>
    public class CommunicationMessage
    {
        public CommunicationMessage(int addr, byte[] data)
        {
            this.Addr = addr;
            this.Data = data;
        }

        public int Addr { get; }

        public byte[] Data { get; }
    }
}

namespace CommLayerInterface
{
    /// <summary>
    /// Whether queued actions read from or write to the device.
    /// </summary>
    public enum ReadWriteStatus
    {
        Read = 2,
        Write = 4,
    }
}

namespace DeviceLayerInterface
{
    /// <summary>
    /// The properties of a device, as the host knows them.
    /// </summary>
    public interface IDeviceProperties
    {
        /// <summary>
        /// Whether the device has a switch that enables or disables the feature.
        /// </summary>
        bool HasEnableSwitch { get; }
    }
}
