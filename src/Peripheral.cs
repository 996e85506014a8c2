/*
 * Runs a Bluetooth LE GATT peripheral that connects one central to standard input and output.
 * StartAsync builds a service with a write characteristic and a read characteristic, then
 * advertises and prints READY once advertising starts. Each accepted write is printed as a FRAME
 * line in hex, while reads return the byte array most recently set by a SET line in Input. All
 * shared state is guarded by gate, and End records the outcome: STOP or end of input leaves exit
 * code 0, and any other cause prints an ERROR line and sets it to 1.
 */
#nullable disable
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

internal sealed partial class Peripheral
{
    private readonly object gate = new object();
    /// <summary>
    /// Set once by End, under gate, to signal that the peripheral has finished; nothing resets it.
    /// </summary>
    private readonly System.Threading.ManualResetEventSlim ended =
        new System.Threading.ManualResetEventSlim();
    private GattServiceProvider provider;
    private GattSession session;
    /// <summary>
    /// Device id of the first accepted peer; it is never cleared, so a later session reporting the
    /// same id is still accepted, though session keeps the first one.
    /// </summary>
    private string central;
    /// <summary>
    /// Value served to reads until the first SET line replaces it; Input swaps in a new array
    /// rather than editing this one, so a reader that copied the reference under gate sees a
    /// consistent value.
    /// </summary>
    private byte[] next = new byte[] {0x2D};
    private bool announced;
    private bool stopped;
    /// <summary>
    /// Stays 0 unless End is given a reason.
    /// </summary>
    private int exitCode;

    // Serialized end: exactly one terminal outcome can be recorded, ever.
    private void End(string reason)
    {
        lock (gate)
        {
            // Later calls from any thread return here without printing, so errors after STOP stay
            // silent.
            if (stopped) return;
            stopped = true;
            if (reason != null)
            {
                exitCode = 1;
                System.Console.Out.WriteLine("ERROR " + reason);
            }

            ended.Set();
        }
    }

    // First peer binds under the lock; any other peer answers Protocol Error
    // and cannot mutate peer, role, or status state.
    private bool Accept(GattSession peer)
    {
        lock (gate)
        {
            // Once stopped, every peer is refused, including the bound one.
            if (stopped || peer == null || peer.DeviceId == null) return false;
            string id = peer.DeviceId.Id;
            if (string.IsNullOrEmpty(id)) return false;
            if (central == null)
            {
                central = id;
                session = peer;
                // Subscribed only on the first bind, so closing that session is what ends the run.
                session.SessionStatusChanged += SessionChanged;
            }

            return central == id;
        }
    }

    private void SessionChanged(GattSession sender, GattSessionStatusChangedEventArgs e)
    {
        // Any other status change is ignored.
        if (e.Status == GattSessionStatus.Closed) End("disconnected");
    }

    private async void Read(
        GattLocalCharacteristic sender, GattReadRequestedEventArgs args)
    {
        // The deferral keeps the request open across the awaits; the finally completes it on every
        // path, including early returns.
        var deferral = args.GetDeferral();
        // Any exception while handling the request is treated as a lost connection and ends the
        // run with ERROR disconnected.
        try
        {
            var request = await args.GetRequestAsync();
            if (request == null) return;
            if (!Accept(args.Session))
            {
                request.RespondWithProtocolError(
                    GattProtocolError.InsufficientAuthorization);
                return;
            }

            byte[] value;
            // Only the reference is taken under gate; the bytes are copied out after the lock is
            // released.
            lock (gate) value = next;
            // Offset equal to the length is allowed and returns an empty value, so a long read can
            // finish cleanly; only an offset past the end is rejected.
            if (request.Offset > value.Length)
            {
                request.RespondWithProtocolError(
                    GattProtocolError.InvalidOffset);
                return;
            }

            var writer = new DataWriter();
            try
            {
                // Example: with next = {0x2D}, offset 0 sends one byte, offset 1 sends an empty
                // value, and offset 2 was rejected above.
                for (int i = (int)request.Offset; i < value.Length; i++) writer.WriteByte(value[i]);
                request.RespondWithValue(writer.DetachBuffer());
            }
            finally { writer.Dispose(); }
        }
        catch (System.Exception) { End("disconnected"); }
        finally { deferral.Complete(); }
    }

    private async void Write(
        GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            var request = await args.GetRequestAsync();
            if (request == null) return;
            if (!Accept(args.Session))
            {
                request.RespondWithProtocolError(
                    GattProtocolError.InsufficientAuthorization);
                return;
            }

            // Bounds: one whole bounded control frame, forward only.
            if (request.Offset != 0 || request.Value == null ||
                request.Value.Length == 0 || request.Value.Length > 20)
            {
                // A write of 1 to 20 bytes at offset 0 passes; a write at a nonzero offset or a
                // 21-byte value ends here.
                request.RespondWithProtocolError(
                    GattProtocolError.InvalidAttributeValueLength);
                return;
            }

            var bytes = new byte[request.Value.Length];
            var reader = DataReader.FromBuffer(request.Value);
            try { reader.ReadBytes(bytes); }
            finally { reader.Dispose(); }
            lock (gate)
            {
                // Checked under the same lock End uses, so no FRAME line is printed after the
                // outcome is recorded; the peer gets UnlikelyError instead.
                if (stopped)
                {
                    request.RespondWithProtocolError(
                        GattProtocolError.UnlikelyError);
                    return;
                }

                // Example: bytes 0A 1B print as FRAME 0A1B, because the dashes from BitConverter
                // are removed.
                System.Console.Out.WriteLine(
                    "FRAME " + System.BitConverter.ToString(bytes)
                        .Replace("-", ""));
            }

            // Success is acknowledged only after the frame is printed.
            request.Respond();
        }
        catch (System.Exception) { End("disconnected"); }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Maps an adapter error to the word used in ERROR lines; policy, consent and user blocks
    /// become denied, and anything unlisted becomes unavailable.
    /// </summary>
    private static string Reason(BluetoothError error)
    {
        if (error == BluetoothError.RadioNotAvailable) return "no_adapter";
        if (error == BluetoothError.NotSupported) return "unsupported";
        return error == BluetoothError.DisabledByPolicy ||
            error == BluetoothError.ConsentRequired ||
            error == BluetoothError.DisabledByUser ? "denied" : "unavailable";
    }

    private void AdvertisingChanged(
        GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs e)
    {
        lock (gate)
        {
            if (stopped) return;
            if (e.Error != BluetoothError.Success)
            {
                // End takes gate again while it is held here; Monitor locks are reentrant, so this
                // does not deadlock.
                End(Reason(e.Error));
                return;
            }

            // announced limits READY to one line even if advertising reports Started again.
            if (e.Status == GattServiceProviderAdvertisementStatus.Started &&
                !announced)
            {
                announced = true;
                System.Console.Out.WriteLine("READY");
            }
            else if (e.Status == GattServiceProviderAdvertisementStatus.Aborted ||
                     e.Status == GattServiceProviderAdvertisementStatus.Stopped)
            {
                // Advertising that stops or aborts is fatal and is not restarted.
                End("unavailable");
            }
        }
    }

    /// <summary>
    /// Each step depends on the one before, and any failure ends the run with a reason and returns
    /// without advertising.
    /// </summary>
    private async System.Threading.Tasks.Task StartAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null)
        {
            End("no_adapter");
            return;
        }

        if (!adapter.IsPeripheralRoleSupported)
        {
            End("unsupported");
            return;
        }

        var created = await GattServiceProvider.CreateAsync(System.Guid.Parse(
            "7349ba70-4c84-47dd-9a03-37ae77605001"));
        if (created.Error != BluetoothError.Success)
        {
            End(Reason(created.Error));
            return;
        }

        provider = created.ServiceProvider;
        var accessResult = await provider.Service.CreateCharacteristicAsync(
            System.Guid.Parse("7349ba70-4c84-47dd-9a03-37ae77605002"),
            new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Write,
                WriteProtectionLevel = GattProtectionLevel.Plain
            });
        if (accessResult.Error != BluetoothError.Success)
        {
            End(Reason(accessResult.Error));
            return;
        }

        var dataResult = await provider.Service.CreateCharacteristicAsync(
            System.Guid.Parse("7349ba70-4c84-47dd-9a03-37ae77605003"),
            new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Read,
                ReadProtectionLevel = GattProtectionLevel.Plain
            });
        if (dataResult.Error != BluetoothError.Success)
        {
            End(Reason(dataResult.Error));
            return;
        }

        // Handlers are attached before advertising begins, so no request or status change can
        // arrive unobserved.
        accessResult.Characteristic.WriteRequested += Write;
        dataResult.Characteristic.ReadRequested += Read;
        provider.AdvertisementStatusChanged += AdvertisingChanged;
        lock (gate)
        {
            // Checked under gate so that a STOP or error that ended the run during setup keeps
            // advertising from starting.
            if (!stopped)
                provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
                {
                    IsConnectable = true,
                    IsDiscoverable = true
                });
        }
    }

    /// <summary>
    /// Reads commands one per line until STOP, end of input, an I/O error or a malformed line.
    /// </summary>
    private void Input()
    {
        try
        {
            for (;;)
            {
                var line = new System.Text.StringBuilder(48);
                int value;
                // Reading one character at a time rejects an overlong line without buffering all
                // of it; CR is skipped so CRLF line endings work.
                while ((value = System.Console.In.Read()) >= 0 && value != 10)
                {
                    if (value == 13) continue;
                    // 44 characters hold SET, a space and 40 hex digits, which is 20 bytes, the
                    // same limit writes use.
                    if (line.Length == 44)
                    {
                        End("invalid");
                        return;
                    }

                    line.Append((char)value);
                }

                // At end of input any partial line is discarded and the run ends cleanly.
                if (value < 0 || line.ToString() == "STOP")
                {
                    End(null);
                    return;
                }

                string command = line.ToString();
                // The length must be even and at least 6, so there is at least one byte and no
                // half digit: SET 0A1B has length 8 and gives 2 bytes.
                if (!command.StartsWith("SET ", System.StringComparison.Ordinal) ||
                    command.Length < 6 || command.Length % 2 != 0)
                {
                    End("invalid");
                    return;
                }

                var bytes = new byte[(command.Length - 4) / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    // AllowHexSpecifier alone permits no sign or whitespace, so each pair must be
                    // two hex digits.
                    if (!byte.TryParse(command.Substring(4 + 2 * i, 2),
                        System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out bytes[i]))
                    {
                        End("invalid");
                        return;
                    }
                }

                // The whole array is swapped under gate, so a read sees either the old value or
                // the new one.
                lock (gate) next = bytes;
            }
        }
        catch (System.IO.IOException) { End(null); }
    }

    [System.MTAThread]
    public static int Main()
    {
        return new Peripheral().Run();
    }
}
