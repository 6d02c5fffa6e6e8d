/*
 * Tests the scale pipeline in layers. ScaleProtocol turns one frame into a ScaleReading,
 * LineFrameDecoder rebuilds frames from arbitrary chunks, and ScaleReading.CanCapture decides
 * whether a reading may be taken. ScaleConnection is then driven end to end through the simulator,
 * a loopback TCP socket and a socat pseudo-terminal pair. The connection tests collect readings
 * from the background thread in a BlockingCollection and read them with a timeout. The serial test
 * needs socat on the machine.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalsaTec.Core;
using RalsaTec.Infrastructure;

namespace RalsaTec.Tests;

public class ScaleTests
{
    /// <summary>
    /// One fixed timestamp shared by all parsed and constructed readings, so the age arithmetic in
    /// the capture tests is exact.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;

    /// <summary>
    /// With the default profile, ST means stable and US means unstable, a frame with no status
    /// leaves Stable null, and the unit may follow the number with or without a space.
    /// </summary>
    [Theory]
    [InlineData("ST,GS, 12.345 g", "12.345", "g", true)]
    [InlineData("US,NT,-1.5kg", "-1.5", "kg", false)]
    [InlineData("506.25 chỉ", "506.25", "chỉ", null)]
    public void ProtocolReadsValueUnitAndStability(string raw, string value, string unit, bool? stable)
    {
        var reading = new ScaleProtocol(new ScaleProfile()).Parse(raw, "c1", Now);
        Assert.Equal((decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture), unit, stable, (string?)null, "c1"), (reading.Value!.Value, reading.Unit, reading.Stable, reading.Error, reading.ConnectionId));
    }

    /// <summary>
    /// "!FRAME_TOO_LONG" is the marker the decoder emits for an overlong frame; the protocol
    /// reports it the same way as the scale's own "OL". "1,5" fails because the default profile's
    /// decimal separator is not a comma.
    /// </summary>
    [Theory]
    [InlineData("OL", "ScaleError")]
    [InlineData("!FRAME_TOO_LONG", "ScaleError")]
    [InlineData("ST,GS,abc g", "ParseError")]
    [InlineData("1,5 g", "ParseError")]
    [InlineData("ST,GS,12.5", "UnitRequired")]
    public void ProtocolReportsErrors(string raw, string code)
    {
        var reading = new ScaleProtocol(new ScaleProfile()).Parse(raw, "c1", Now);
        Assert.Equal(code, reading.Error);
        Assert.Null(reading.Value);
    }

    [Fact]
    public void ProtocolUsesProfileSeparatorDefaultUnitAndTokens()
    {
        // A custom pattern with status and value groups but no unit group: the unit then comes
        // from DefaultUnit, and the comma is read through DecimalSeparator.
        var protocol = new ScaleProtocol(new ScaleProfile { DecimalSeparator = ",", DefaultUnit = "g", Pattern = @"^(?<status>\w+)\s+(?<value>[\d,]+)$" });
        var reading = protocol.Parse("ST 1,5", "c1", Now);
        Assert.Equal((1.5m, "g", (bool?)true), (reading.Value!.Value, reading.Unit, reading.Stable));
        // A status outside the known tokens yields UnknownStatus rather than a value.
        Assert.Equal("UnknownStatus", protocol.Parse("XX 1,5", "c1", Now).Error);
    }

    [Fact]
    public void DecoderJoinsSplitFramesAndDropsOverlongOnes()
    {
        // Trace with a 12-character limit. "ST,GS,1" and "2 g\r" emit nothing because no full
        // terminator has arrived yet. The "\n" then completes "ST,GS,12 g", and the empty frame
        // before the next "\r\n" is not returned. "0123456789ABCDEF" is 16 characters, so it
        // becomes the marker while the following "ok" survives.
        var decoder = new LineFrameDecoder("\r\n", 12);
        Assert.Empty(decoder.Feed("ST,GS,1"));
        Assert.Empty(decoder.Feed("2 g\r"));
        Assert.Equal(new[] { "ST,GS,12 g" }, decoder.Feed("\n\r\n"));
        Assert.Equal(new[] { "!FRAME_TOO_LONG", "ok" }, decoder.Feed("0123456789ABCDEF\r\nok\r\n"));
    }

    /// <summary>
    /// Capture allows only a reading in unit "g" that is not unstable and is at most 3000 ms old. A
    /// null Stable passes, 4000 ms is too old, and a timestamp 1000 ms in the future is refused.
    /// </summary>
    [Theory]
    [InlineData(0, "g", true, true)]
    [InlineData(0, "kg", true, false)]
    [InlineData(0, "g", false, false)]
    [InlineData(0, "g", null, true)]
    [InlineData(4000, "g", true, false)]
    [InlineData(-1000, "g", true, false)]
    public void CaptureNeedsAFreshStableReadingInTheCommonUnit(int ageMs, string unit, bool? stable, bool allowed)
    {
        var reading = new ScaleReading(1m, unit, stable, "raw", Now.AddMilliseconds(-ageMs), "c1");
        Assert.Equal(allowed, reading.CanCapture("g", 3000, Now));
    }

    /// <summary>
    /// Terminators are written as escaped text ("\\r\\n"). The rows break, in turn, the baud rate,
    /// the data bits, an empty terminator, a pattern without a value group and a pattern that does
    /// not compile.
    /// </summary>
    [Theory]
    [InlineData(49, 8, "\\r\\n", @"(?<value>\d+)")]
    [InlineData(9600, 9, "\\r\\n", @"(?<value>\d+)")]
    [InlineData(9600, 8, "", @"(?<value>\d+)")]
    [InlineData(9600, 8, "\\r\\n", @"(?<number>\d+)")]
    [InlineData(9600, 8, "\\r\\n", @"(?<value>\d+")]
    public void InvalidProfilesAreRefused(int baud, int dataBits, string terminator, string pattern)
    {
        var profile = new ScaleProfile { BaudRate = baud, DataBits = dataBits, Terminator = terminator, Pattern = pattern };
        Assert.Equal("InvalidProfile", Assert.Throws<MeasurementException>(profile.Validate).Code);
        // StartSimulator must refuse a bad profile too, with the same code.
        Assert.Equal("InvalidProfile", Assert.Throws<MeasurementException>(() => new ScaleConnection().StartSimulator(profile, () => "1", () => "g")).Code);
    }

    /// <summary>
    /// Waits at most 5 s so that a missing reading fails the test instead of hanging it.
    /// </summary>
    private static ScaleReading Next(BlockingCollection<ScaleReading> readings) =>
        readings.TryTake(out var reading, TimeSpan.FromSeconds(5)) ? reading : throw new TimeoutException("no reading");

    [Fact]
    public void SimulatorEmitsTheTypedValueUntilDisconnected()
    {
        using var scale = new ScaleConnection();
        var readings = new BlockingCollection<ScaleReading>();
        scale.ReadingReceived += readings.Add;
        var value = "506.25";
        scale.StartSimulator(new ScaleProfile(), () => value, () => "g");
        var first = Next(readings);
        // The reading must carry the current ConnectionId and be capturable straight away.
        Assert.Equal((506.25m, "g", (bool?)true, scale.ConnectionId), (first.Value!.Value, first.Unit, first.Stable, first.ConnectionId));
        Assert.True(first.CanCapture("g", 3000, DateTimeOffset.Now));
        // The lambda captures the variable, so the simulator picks up the new value on later
        // ticks. Frames already queued with the old value are skipped until 100 arrives.
        value = "100.000";
        while (Next(readings).Value != 100m) { }
        var id = scale.ConnectionId;
        // Starting again ends the first session and must issue a new id.
        scale.StartSimulator(new ScaleProfile(), () => "1", () => "g");
        Assert.NotEqual(id, scale.ConnectionId);
        scale.Disconnect();
        Assert.False(scale.IsConnected);
        // After Disconnect, anything already queued is drained. Waiting 600 ms then spans more
        // than two 250 ms ticks, and any frame from the ended session would show up in the
        // collection.
        while (readings.TryTake(out _)) { }
        Thread.Sleep(600);
        Assert.Empty(readings);
    }

    [Fact]
    public async Task TcpFramesSplitOverWritesArriveThenCloseRaisesDisconnected()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var scale = new ScaleConnection();
        var readings = new BlockingCollection<ScaleReading>();
        var disconnected = new TaskCompletionSource<string>();
        scale.ReadingReceived += readings.Add;
        scale.Disconnected += disconnected.SetResult;
        // Accepting starts before ConnectTcpAsync so that the connect has a listener waiting.
        var accept = listener.AcceptTcpClientAsync();
        await scale.ConnectTcpAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, new ScaleProfile());
        using (var device = await accept)
        {
            var stream = device.GetStream();
            // One frame is split across writes, and even "\r" and "\n" land in separate writes.
            // The 50 ms pauses make separate reads likely, so the decoder's joining is exercised.
            foreach (var part in new[] { "ST,GS,50", "6.25 g\r", "\nUS,GS,1 g\r\nOL\r\n" }) { await stream.WriteAsync(Encoding.ASCII.GetBytes(part)); await stream.FlushAsync(); await Task.Delay(50); }
            Assert.Equal(506.25m, Next(readings).Value);
            Assert.False(Next(readings).Stable);
            Assert.Equal("ScaleError", Next(readings).Error);
        }
        // Leaving the using block closes the device socket; the resulting end of stream must raise
        // Disconnected with a non-empty reason and clear IsConnected.
        Assert.NotEmpty(await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(scale.IsConnected);
    }

    [Fact]
    public async Task SerialPortReadsAPseudoTerminal()
    {
        var dir = Directory.CreateTempSubdirectory("ralsatec-pty-").FullName;
        // socat links two raw pseudo-terminals: the connection opens "com" while the test writes
        // to "scale" as the device.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={dir}/com pty,raw,echo=0,link={dir}/scale") { RedirectStandardError = true })!;
        try
        {
            // Polls up to 50 × 100 ms for socat to create the link before connecting.
            for (var i = 0; i < 50 && !File.Exists($"{dir}/scale"); i++) Thread.Sleep(100);
            using var scale = new ScaleConnection();
            var readings = new BlockingCollection<ScaleReading>();
            var disconnected = new TaskCompletionSource<string>();
            scale.ReadingReceived += readings.Add;
            scale.Disconnected += disconnected.SetResult;
            scale.ConnectSerial(new ScaleProfile { PortName = $"{dir}/com" });
            using (var device = new FileStream($"{dir}/scale", FileMode.Open, FileAccess.Write))
            {
                device.Write(Encoding.ASCII.GetBytes("ST,GS,100.5 g\r\n"));
                device.Flush();
                var reading = Next(readings);
                Assert.Equal((100.5m, "g", scale.ConnectionId), (reading.Value!.Value, reading.Unit, reading.ConnectionId));
            }
            scale.Disconnect();
            await Task.Delay(300);
            // A Disconnect the caller asked for must not raise Disconnected, which the 300 ms wait
            // gives time to show.
            Assert.False(disconnected.Task.IsCompleted);
            scale.ConnectSerial(new ScaleProfile { PortName = $"{dir}/com" });
            // Killing socat takes away the terminal under a live connection, which must be
            // reported as lost.
            socat.Kill();
            Assert.NotEmpty(await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.False(scale.IsConnected);
        }
        finally { if (!socat.HasExited) socat.Kill(); Directory.Delete(dir, true); }
    }
}
