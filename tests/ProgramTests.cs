using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SBE41;
using SBE41Gen2;
using Xunit;

/// <summary>Every line the program prints, with the time it was printed.</summary>
public sealed class Log : TextWriter
{
    /// <summary>
    /// Times are milliseconds since this Log was created, not wall-clock time.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly List<(double Ms, string Text)> lines = new List<(double, string)>();
    public override Encoding Encoding => Encoding.UTF8;
    public int Count { get { lock (lines) return lines.Count; } }
    public override void WriteLine(string value) { lock (lines) lines.Add((clock.Elapsed.TotalMilliseconds, value)); }
    public List<(double Ms, string Text)> From(int start, int end = int.MaxValue)
    {
        // Returns a copy of lines start to end-1, so callers can keep it while writing goes on;
        // From(3, 7) gives four entries, and the default end takes everything after start.
        lock (lines) return lines.Skip(start).Take(end - start).ToList();
    }
}

/// <summary>Runs Main once, as the program runs, against the CTD stand-in, then stops its timer.</summary>
public sealed class MainRun
{
    public readonly Log Log = new Log();
    public readonly int MainReturned;

    public MainRun()
    {
        Console.SetOut(Log);
        new Thread(new Sbe41StandIn().Run) { IsBackground = true }.Start();
        Program.Main();
        // Marks how many lines had been printed when Main returned; the startup test reads only up
        // to this point.
        MainReturned = Log.Count;
        ProgramTests.StopTimer();
    }
}

public class ProgramTests : IClassFixture<MainRun>
{
    private const string Sample = "sample";
    private readonly MainRun run;

    public ProgramTests(MainRun run) { this.run = run; }

    private static object Field(string name) =>
        typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// The command runs on the calling thread, so its output is logged by the time this returns.
    /// </summary>
    private static void SendCommand(string command) =>
        typeof(Program).GetMethod("sendCommand", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { command });

    /// <summary>
    /// Polls every 10 ms and fails the test once 10 seconds have passed.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(waited.ElapsedMilliseconds < 10000, "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>Stops SBE41Timer between cycles, with the port open again and pin 7 released.</summary>
    internal static void StopTimer()
    {
        Until(() => (int)Field("timerState") == 0 && ((SerialPort)Field("SBE41Port")).IsOpen);
        Thread.Sleep(100);
        ((Timer)Field("SBE41Timer")).Dispose();
    }

    /// <summary>Sequence starts and pin levels as printed, and each logged CTD line as "sample".</summary>
    private static List<(double Ms, string Text)> Steps(List<(double Ms, string Text)> lines) =>
        lines.Where(l => l.Text.StartsWith("Pin ") || l.Text.StartsWith("Starting") || l.Text.Contains("SBE41 Message = "))
             .Select(l => l.Text.Contains("SBE41 Message = ") ? (l.Ms, Sample) : l).ToList();

    /// <summary>Starts a trigger sequence and stops it once its first sample is logged.</summary>
    private List<(double Ms, string Text)> FirstCycle(string command)
    {
        int from = run.Log.Count;
        SendCommand(command);
        // The log is read again after StopTimer so that lines printed while the timer was stopping
        // are checked as well.
        Until(() => Steps(run.Log.From(from)).Any(s => s.Text == Sample));
        StopTimer();
        return Steps(run.Log.From(from));
    }

    /// <summary>
    /// Uses the first occurrence of each text, in milliseconds.
    /// </summary>
    private static double Between(List<(double Ms, string Text)> steps, string first, string second) =>
        steps.First(s => s.Text == second).Ms - steps.First(s => s.Text == first).Ms;

    [Fact]
    public void ParseReadsTheFieldAfterTheFirstSpaceUpToCommaCrOrTheZeroByte()
    {
        // The field ends at the comma in the first case, at CR in the second and at the zero byte
        // in the third.
        Assert.Equal(12.34, Program.parse(Encoding.ASCII.GetBytes("CTD 12.34,5.6\r\0")));
        Assert.Equal(7.5, Program.parse(Encoding.ASCII.GetBytes("CTD 7.5\r\0")));
        Assert.Equal(-3.25, Program.parse(Encoding.ASCII.GetBytes("CTD -3.25\0")));
    }

    [Fact]
    public void MainLogsTheStartupLinesLeavesCommandModeAndTriggersEveryFiveSeconds()
    {
        List<string> texts = run.Log.From(0, run.MainReturned).Select(l => l.Text).ToList();
        Assert.Contains("Program Started\r\n", texts);
        string[] startup = Sbe41StandIn.StartupMessage.Split("\r\n");
        // The two-line startup message is logged as messages 0 and 1, one after the other.
        int first = texts.IndexOf("Message Number = 0  SBE41 Message = " + startup[0] + "\r\n");
        Assert.True(first >= 0);
        Assert.Equal("Message Number = 1  SBE41 Message = " + startup[1] + "\r\n", texts[first + 1]);

        int exit = texts.IndexOf("Setting Exit Command Mode");
        Assert.Equal(new[] { "Pin 37 = True", "Pin 32 = False" }, texts.Skip(exit).Where(t => t.StartsWith("Pin ")).Take(2));

        // Four full cycles are expected between the start of the sequence and the return of Main.
        List<(double Ms, string Text)> steps = Steps(run.Log.From(texts.IndexOf("Starting Torvono's PT sequence") + 1, run.MainReturned));
        string[] cycle = { "Pin 7 = True", "Pin 37 = True", "Pin 7 = True", "Pin 32 = True", "Pin 32 = False", "Pin 37 = False", Sample };
        Assert.Equal(Enumerable.Repeat(cycle, 4).SelectMany(c => c), steps.Select(s => s.Text));
        // Each cycle has seven steps, so cycle c starts at step 7c; its DR pulse runs from step
        // 7c+3 (Pin 32 True) to step 7c+4 (Pin 32 False).
        double shortestCycle = Enumerable.Range(1, 3).Min(c => steps[c * cycle.Length].Ms - steps[(c - 1) * cycle.Length].Ms);
        double longestPulse = Enumerable.Range(0, 4).Max(c => steps[c * cycle.Length + 4].Ms - steps[c * cycle.Length + 3].Ms);
        Assert.True(shortestCycle >= 10 * longestPulse, shortestCycle + " ms cycle against a " + longestPulse + " ms DR pulse");
    }

    [Fact]
    public void DsEntersCommandModeWakesTheCtdAndSendsDs()
    {
        int from = run.Log.Count;
        SendCommand("ds");
        List<string> texts = run.Log.From(from).Select(l => l.Text).ToList();
        Assert.Equal(new[] { "Pin 37 = False", "Pin 32 = True" }, texts.Where(t => t.StartsWith("Pin ")));
        Assert.Equal(new[] { "S>", "S>", "S>", "ds" },
            texts.Where(t => t.Contains("SBE41 Message = ")).Select(t => t.Substring(t.IndexOf("Message = ") + 10).TrimEnd()));
    }

    [Fact]
    public void POnlyHoldsTxAtSpaceAndPulsesDrWhileModeIsMark()
    {
        Assert.Equal(new[] { "Starting Torvono's P only sequence", "Pin 7 = False", "Pin 37 = True", "Pin 32 = True", "Pin 32 = False", "Pin 37 = False", Sample },
            FirstCycle("HWCommandPOnly").Select(s => s.Text));
    }

    [Fact]
    public void PtsHoldsTxAtSpaceAndKeepsModeAtMarkLongAfterTheDrPulse()
    {
        List<(double Ms, string Text)> steps = FirstCycle("HWCommandPTS");
        Assert.Equal(new[] { "Starting Torvono's PTS sequence", "Pin 7 = False", "Pin 37 = True", "Pin 32 = True", "Pin 32 = False", "Pin 37 = False", Sample },
            steps.Select(s => s.Text));
        // The time from the end of the DR pulse to the release of mode must be at least four times
        // the pulse.
        Assert.True(Between(steps, "Pin 32 = False", "Pin 37 = False") >= 4 * Between(steps, "Pin 32 = True", "Pin 32 = False"));
    }
}
