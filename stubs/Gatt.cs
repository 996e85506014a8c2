// Stand-in for the Windows Bluetooth LE GATT server API and its radio, a device these machines
// lack: BLUETOOTH_RADIO and BLUETOOTH_CENTRAL_PORT drive it, as the README says.
#nullable disable
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

[System.Flags]
public enum GattCharacteristicProperties
{
    None = 0,
    Read = 0x02,
    Write = 0x08
}

public enum GattProtectionLevel
{
    Plain
}

public enum GattSessionStatus
{
    Closed
}

public enum GattServiceProviderAdvertisementStatus
{
    Stopped,
    Started,
    Aborted
}

public static class GattProtocolError
{
    public const byte InvalidOffset = 0x07;
    public const byte InsufficientAuthorization = 0x08;
    public const byte InvalidAttributeValueLength = 0x0D;
    public const byte UnlikelyError = 0x0E;
}

public sealed class GattServiceProviderAdvertisingParameters
{
    public bool IsConnectable { get; set; }
    public bool IsDiscoverable { get; set; }
}

public sealed class GattLocalCharacteristicParameters
{
    public GattCharacteristicProperties CharacteristicProperties { get; set; }
    public GattProtectionLevel ReadProtectionLevel { get; set; }
    public GattProtectionLevel WriteProtectionLevel { get; set; }
}

public sealed class GattServiceProviderResult
{
    public BluetoothError Error { get; internal set; }
    public GattServiceProvider ServiceProvider { get; internal set; }
}

public sealed class GattLocalCharacteristicResult
{
    public BluetoothError Error { get; internal set; }
    public GattLocalCharacteristic Characteristic { get; internal set; }
}

public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
{
    public BluetoothError Error { get; internal set; }
    public GattServiceProviderAdvertisementStatus Status { get; internal set; }
}

public sealed class GattSessionStatusChangedEventArgs
{
    public GattSessionStatus Status { get; internal set; }
}

public sealed class GattServiceProvider
{
    public GattLocalService Service { get; } = new GattLocalService();

    public event System.Action<GattServiceProvider,
        GattServiceProviderAdvertisementStatusChangedEventArgs> AdvertisementStatusChanged;

    /// <summary>
    /// The service UUID is ignored here: the result's error is the BluetoothError named by
    /// BLUETOOTH_RADIO, or Success when it names none, rather than the radio's own state as on
    /// Windows.
    /// </summary>
    public static Task<GattServiceProviderResult> CreateAsync(System.Guid serviceUuid)
    {
        BluetoothError error;
        if (!System.Enum.TryParse(BluetoothAdapter.Radio, out error))
            error = BluetoothError.Success;
        return Task.FromResult(new GattServiceProviderResult
        {
            Error = error,
            ServiceProvider = error == BluetoothError.Success ? new GattServiceProvider() : null
        });
    }

    // Reports Started, and from then on takes centrals, one device a connection.
    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
    {
        // The advertising parameters are ignored; Started is always reported first, then any
        // Stopped or Aborted named by BLUETOOTH_RADIO, and centrals connect over a loopback TCP
        // port instead of the radio.
        Task.Run(() =>
        {
            string port = System.Environment.GetEnvironmentVariable("BLUETOOTH_CENTRAL_PORT");
            var listener = port == null ? null : new System.Net.Sockets.TcpListener(
                System.Net.IPAddress.Loopback, int.Parse(port));
            listener?.Start();
            Report(GattServiceProviderAdvertisementStatus.Started);
            GattServiceProviderAdvertisementStatus status;
            if (System.Enum.TryParse(BluetoothAdapter.Radio, out status))
                Report(status);
            else if (listener != null)
                for (int device = 1; ; device++)
                    _ = new GattSession("central-" + device)
                        .ServeAsync(listener.AcceptTcpClient(), Service);
        });
    }

    private void Report(GattServiceProviderAdvertisementStatus status)
    {
        AdvertisementStatusChanged?.Invoke(this,
            new GattServiceProviderAdvertisementStatusChangedEventArgs { Status = status });
    }
}

public sealed class GattLocalService
{
    private readonly System.Collections.Generic.List<GattLocalCharacteristic> characteristics =
        new System.Collections.Generic.List<GattLocalCharacteristic>();

    public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(
        System.Guid uuid, GattLocalCharacteristicParameters parameters)
    {
        // Only the properties are kept, and the read and write protection levels are ignored, so
        // no request here is ever refused for want of pairing or encryption.
        var characteristic = new GattLocalCharacteristic
        {
            Uuid = uuid,
            Properties = parameters.CharacteristicProperties
        };
        lock (characteristics) characteristics.Add(characteristic);
        return Task.FromResult(
            new GattLocalCharacteristicResult { Characteristic = characteristic });
    }

    // One central's line: "READ <uuid> <offset>" or "WRITE <uuid> <offset> <hex>".
    internal Task<string> RequestAsync(GattSession session, string line)
    {
        string[] words = line.Split(' ');
        string hex = words.Length == 4 ? words[3] : "";
        System.Guid uuid;
        uint offset;
        if (words.Length < 3 || words.Length > 4 || !System.Guid.TryParse(words[1], out uuid) ||
            !uint.TryParse(words[2], out offset) || hex.Length % 2 != 0 ||
            !System.Linq.Enumerable.All(hex, System.Uri.IsHexDigit))
            return Task.FromResult("ERROR 0E");

        var property = words[0] == "READ" && words.Length == 3
            ? GattCharacteristicProperties.Read
            : words[0] == "WRITE" ? GattCharacteristicProperties.Write
            : GattCharacteristicProperties.None;
        GattLocalCharacteristic target;
        lock (characteristics)
            target = characteristics.Find(
                c => c.Uuid == uuid && (c.Properties & property) != 0);
        if (target == null) return Task.FromResult("ERROR 0A");
        return target.RequestAsync(session, offset,
            property == GattCharacteristicProperties.Read
                ? null : System.Convert.FromHexString(hex));
    }
}

public sealed class GattLocalCharacteristic
{
    internal System.Guid Uuid;
    internal GattCharacteristicProperties Properties;

    public event System.Action<GattLocalCharacteristic, GattReadRequestedEventArgs>
        ReadRequested;

    public event System.Action<GattLocalCharacteristic, GattWriteRequestedEventArgs>
        WriteRequested;

    // Raises the request (a read when there is no value) and gives its answer once the
    // handler has completed its deferral.
    internal Task<string> RequestAsync(GattSession session, uint offset, byte[] value)
    {
        if (value == null)
        {
            var read = new GattReadRequestedEventArgs
            {
                Session = session,
                Request = new GattReadRequest { Offset = offset }
            };
            ReadRequested?.Invoke(this, read);
            return read.Request.Answered.Task;
        }

        var write = new GattWriteRequestedEventArgs
        {
            Session = session,
            Request = new GattWriteRequest { Offset = offset, Value = new Buffer(value) }
        };
        WriteRequested?.Invoke(this, write);
        return write.Request.Answered.Task;
    }
}

public sealed class GattSession
{
    public BluetoothDeviceId DeviceId { get; } = new BluetoothDeviceId();

    public event System.Action<GattSession, GattSessionStatusChangedEventArgs>
        SessionStatusChanged;

    internal GattSession(string id)
    {
        DeviceId.Id = id;
    }

    // Answers the central's lines in turn; its connection closing closes the session.
    internal async Task ServeAsync(System.Net.Sockets.TcpClient client, GattLocalService service)
    {
        try
        {
            using (client)
            using (var reader = new System.IO.StreamReader(client.GetStream()))
            using (var writer = new System.IO.StreamWriter(client.GetStream()))
            {
                writer.AutoFlush = true;
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                    await writer.WriteLineAsync(await service.RequestAsync(this, line));
            }
        }
        finally
        {
            SessionStatusChanged?.Invoke(this,
                new GattSessionStatusChangedEventArgs { Status = GattSessionStatus.Closed });
        }
    }
}

public sealed class Deferral
{
    private readonly GattRequest request;

    internal Deferral(GattRequest request)
    {
        this.request = request;
    }

    public void Complete()
    {
        // Nothing reaches the central until Complete runs, whereas on Windows RespondWithValue and
        // Respond send the response themselves; a handler that answers without taking a deferral
        // leaves the central waiting here.
        request.Answered.TrySetResult(request.Answer);
    }
}

public abstract class GattRequest
{
    internal readonly TaskCompletionSource<string> Answered =
        new TaskCompletionSource<string>();

    // A request completed with no response fails as UnlikelyError.
    internal string Answer = "ERROR 0E";

    public uint Offset { get; internal set; }

    public void RespondWithProtocolError(byte error)
    {
        Answer = "ERROR " + error.ToString("X2");
    }
}

public sealed class GattReadRequest : GattRequest
{
    public void RespondWithValue(IBuffer value)
    {
        Answer = ("VALUE " + System.Convert.ToHexString(((Buffer)value).Bytes)).TrimEnd();
    }
}

public sealed class GattWriteRequest : GattRequest
{
    public IBuffer Value { get; internal set; }

    public void Respond()
    {
        Answer = "OK";
    }
}

public class GattRequestedEventArgs<TRequest> where TRequest : GattRequest
{
    internal TRequest Request;

    public GattSession Session { get; internal set; }

    public Deferral GetDeferral()
    {
        return new Deferral(Request);
    }

    public Task<TRequest> GetRequestAsync()
    {
        return Task.FromResult(Request);
    }
}

public sealed class GattReadRequestedEventArgs : GattRequestedEventArgs<GattReadRequest>
{
}

public sealed class GattWriteRequestedEventArgs : GattRequestedEventArgs<GattWriteRequest>
{
}
