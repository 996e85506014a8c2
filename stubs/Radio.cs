// Stand-in for the Windows Bluetooth adapter, set by BLUETOOTH_RADIO, and for the Windows stream
// types over plain byte arrays.
#nullable disable

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
        OtherError,
        DisabledByPolicy,
        NotSupported,
        DisabledByUser,
        ConsentRequired
    }

    public sealed class BluetoothDeviceId
    {
        public string Id { get; internal set; }
    }

    public sealed class BluetoothAdapter
    {
        internal static readonly string Radio =
            System.Environment.GetEnvironmentVariable("BLUETOOTH_RADIO");

        public bool IsPeripheralRoleSupported
        {
            get { return Radio != "central-only"; }
        }

        public static System.Threading.Tasks.Task<BluetoothAdapter> GetDefaultAsync()
        {
            return System.Threading.Tasks.Task.FromResult(
                Radio == "absent" ? null : new BluetoothAdapter());
        }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Only Length is declared here, while the Windows IBuffer also has Capacity; the stub methods
    /// cast every IBuffer to Buffer, so a buffer from elsewhere throws InvalidCastException.
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public sealed class DataWriter : System.IDisposable
    {
        private readonly System.IO.MemoryStream bytes = new System.IO.MemoryStream();

        public void WriteByte(byte value)
        {
            bytes.WriteByte(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(bytes.ToArray());
            bytes.SetLength(0);
            return buffer;
        }

        public void Dispose()
        {
            bytes.Dispose();
        }
    }

    public sealed class DataReader : System.IDisposable
    {
        private byte[] bytes;
        private int position;

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader { bytes = ((Buffer)buffer).Bytes };
        }

        public void ReadBytes(byte[] value)
        {
            System.Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose()
        {
        }
    }
}
