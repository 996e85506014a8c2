/*
 * Runs the built Peripheral.dll as a child process and checks it from both sides: its standard
 * input and output carry the READY, FRAME, SET, STOP and ERROR lines, and test centrals reach the
 * stubbed GATT server over a loopback TCP port named in BLUETOOTH_CENTRAL_PORT. BLUETOOTH_RADIO
 * chooses how the stubbed adapter and advertisement fail. Every wait is capped by Bound, so a
 * program that hangs fails the test instead of blocking it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public sealed class PeripheralTests
{
    /// <summary>
    /// The two prefixes name different characteristics and end in a space, so a test appends only
    /// the offset and, for a write, the hex value.
    /// </summary>
    private const string Write = "WRITE 7349ba70-4c84-47dd-9a03-37ae77605002 ";
    private const string Read = "READ 7349ba70-4c84-47dd-9a03-37ae77605003 ";
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

    // The built program, started as a user starts it, with a free loopback port for centrals.
    private sealed class Program : IDisposable
    {
        private readonly Process process;
        private readonly int port;

        public Program(string radio = null)
        {
            // Binding port 0 lets the system pick a free port, which is released again so that the
            // stub's listener in the child can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var start = new ProcessStartInfo("dotnet",
                Path.Combine(AppContext.BaseDirectory, "Peripheral.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["BLUETOOTH_CENTRAL_PORT"] = port.ToString();
            // The stubs read this value: a BluetoothError name fails CreateAsync, Stopped or
            // Aborted is reported after Started, and absent or central-only change the adapter.
            start.Environment["BLUETOOTH_RADIO"] = radio;
            process = Process.Start(start);
        }

        /// <summary>
        /// Throws if no line arrives within Bound, and gives null once the child has closed its
        /// output.
        /// </summary>
        public string Line() => process.StandardOutput.ReadLineAsync().WaitAsync(Bound).Result;

        public void Input(string text)
        {
            process.StandardInput.Write(text);
            process.StandardInput.Flush();
        }

        public void CloseInput() => process.StandardInput.Close();

        // Waits for the exit and gives its code and all that was printed after the lines read.
        public (int, string) Exit()
        {
            Assert.True(process.WaitForExit(Bound));
            // Tests compare this remainder with an empty string to show that nothing more was
            // printed before the exit.
            return (process.ExitCode, process.StandardOutput.ReadToEnd());
        }

        public Central Connect() => new Central(port);

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    // One central device: one connection, a line a request, a line an answer.
    private sealed class Central : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        public Central(int port)
        {
            client.Connect(IPAddress.Loopback, port);
            // Makes ReadLine in Ask throw after Bound instead of waiting forever for an answer
            // that never comes.
            client.ReceiveTimeout = (int)Bound.TotalMilliseconds;
            reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        }

        public string Ask(string line)
        {
            writer.WriteLine(line);
            return reader.ReadLine();
        }

        public void Dispose() => client.Dispose();
    }

    private static Program Ready()
    {
        var program = new Program();
        // Every test that starts normally needs READY as the first line before it connects or
        // sends input.
        Assert.Equal("READY", program.Line());
        return program;
    }

    [Fact]
    public void StartsAdvertisingAndPrintsReadyOnce()
    {
        using var program = Ready();
        // Closing input without STOP must still end the program with code 0 and no further output.
        program.CloseInput();
        Assert.Equal((0, ""), program.Exit());
    }

    [Theory]
    [InlineData("absent", "ERROR no_adapter\n")]
    [InlineData("central-only", "ERROR unsupported\n")]
    [InlineData("RadioNotAvailable", "ERROR no_adapter\n")]
    [InlineData("NotSupported", "ERROR unsupported\n")]
    [InlineData("DisabledByPolicy", "ERROR denied\n")]
    [InlineData("ConsentRequired", "ERROR denied\n")]
    [InlineData("DisabledByUser", "ERROR denied\n")]
    [InlineData("OtherError", "ERROR unavailable\n")]
    [InlineData("Aborted", "READY\nERROR unavailable\n")]
    [InlineData("Stopped", "READY\nERROR unavailable\n")]
    public void RefusesToStartWithTheRadiosReason(string radio, string output)
    {
        // Aborted and Stopped print READY first because the stub always reports Started before
        // them.
        using var program = new Program(radio);
        Assert.Equal((1, output), program.Exit());
    }

    [Fact]
    public void PrintsEachFrameWrittenByTheCentral()
    {
        using var program = Ready();
        using var central = program.Connect();
        // Twenty bytes from 01 to 14 in lowercase hex; the program must echo them in uppercase, as
        // in FRAME 0102…14.
        var frame = string.Concat(Enumerable.Range(1, 20).Select(i => i.ToString("x2")));
        Assert.Equal("OK", central.Ask(Write + "0 " + frame));
        Assert.Equal("FRAME " + frame.ToUpperInvariant(), program.Line());
    }

    [Theory]
    [InlineData("0 ")]
    [InlineData("0 000102030405060708090A0B0C0D0E0F1011121314")]
    [InlineData("1 01")]
    public void RefusesWritesOfTheWrongLengthOrOffset(string request)
    {
        using var program = Ready();
        using var central = program.Connect();
        Assert.Equal("ERROR 0D", central.Ask(Write + request));
        program.Input("STOP\n");
        Assert.Equal((0, ""), program.Exit());
    }

    [Theory]
    [InlineData(0, "VALUE 2D")]
    [InlineData(1, "VALUE")]
    [InlineData(2, "ERROR 07")]
    public void ReadsTheValueFromTheOffset(int offset, string answer)
    {
        using var program = Ready();
        using var central = program.Connect();
        Assert.Equal(answer, central.Ask(Read + offset));
    }

    [Fact]
    public void SetReplacesTheValueForLaterReads()
    {
        using var program = Ready();
        using var central = program.Connect();
        // Bytes E0 to F3 are sent in lowercase with CRLF to show that the program accepts both.
        // Since SET is handled apart from the central's requests, reads are retried every 50 ms,
        // up to 100 times, for as long as the old value 2D comes back.
        var value = string.Concat(Enumerable.Range(0xE0, 20).Select(i => i.ToString("X2")));
        program.Input("SET " + value.ToLowerInvariant() + "\r\n");
        string answer = central.Ask(Read + "0");
        for (int i = 0; i < 100 && answer == "VALUE 2D"; i++)
        {
            System.Threading.Thread.Sleep(50);
            answer = central.Ask(Read + "0");
        }

        Assert.Equal("VALUE " + value, answer);
    }

    [Theory]
    [InlineData("GET 2D")]
    [InlineData("SET ")]
    [InlineData("SET 2D0")]
    [InlineData("SET 2G")]
    [InlineData("SET 000102030405060708090A0B0C0D0E0F1011121314")]
    public void EndsOnAnInvalidLine(string line)
    {
        using var program = Ready();
        program.Input(line + "\n");
        Assert.Equal((1, "ERROR invalid\n"), program.Exit());
    }

    [Fact]
    public void StopEndsCleanly()
    {
        using var program = Ready();
        using var central = program.Connect();
        Assert.Equal("OK", central.Ask(Write + "0 01"));
        Assert.Equal("FRAME 01", program.Line());
        program.Input("STOP\n");
        Assert.Equal((0, ""), program.Exit());
    }

    [Fact]
    public void RefusesEveryCentralButTheFirst()
    {
        using var program = Ready();
        using var first = program.Connect();
        // The stub accepts both connections, so refusing the second is up to the program: it must
        // answer InsufficientAuthorization to that central's reads and writes while the first is
        // still served.
        using var second = program.Connect();
        Assert.Equal("VALUE 2D", first.Ask(Read + "0"));
        Assert.Equal("ERROR 08", second.Ask(Read + "0"));
        Assert.Equal("ERROR 08", second.Ask(Write + "0 01"));
        program.Input("STOP\n");
        Assert.Equal((0, ""), program.Exit());
    }

    [Fact]
    public void EndsWhenTheCentralLeaves()
    {
        using var program = Ready();
        var central = program.Connect();
        Assert.Equal("VALUE 2D", central.Ask(Read + "0"));
        // Closing the socket ends the stub session, which raises SessionStatusChanged with Closed;
        // the program must then print ERROR disconnected and exit with code 1.
        central.Dispose();
        Assert.Equal("ERROR disconnected", program.Line());
        Assert.Equal((1, ""), program.Exit());
    }
}
