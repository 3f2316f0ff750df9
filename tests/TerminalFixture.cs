using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using n5coredll;
using Xunit;

/// <summary>
/// socat's virtual serial cable in a temporary folder, the terminal stand-in on its terminal end
/// with an update pending, and N5Core.getInstance() initialised on its ECR end.
/// </summary>
public class TerminalFixture : IDisposable
{
    public const string PendingVersion = "2.0.0";
    public readonly int InitResult;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "n5-" + Guid.NewGuid().ToString("N"));
    private readonly Process socat;
    private readonly Process terminal;

    public TerminalFixture()
    {
        // N5Core spin-waits on the calling thread, here a pool thread, while the port's
        // DataReceived events run on other pool threads: keep enough of them ready, or an event
        // late by more than the terminal's pause after its ACK drops the reply with the ACK.
        ThreadPool.SetMinThreads(8, 8);
        Directory.CreateDirectory(folder);
        string ecr = Path.Combine(folder, "ecr"), terminalEnd = Path.Combine(folder, "terminal");
        socat = start("socat", $"pty,raw,echo=0,link={ecr} pty,raw,echo=0,link={terminalEnd}");
        for (int i = 0; i < 100 && !(File.Exists(ecr) && File.Exists(terminalEnd)); i++)
            Thread.Sleep(50);

        ManualResetEventSlim ready = new ManualResetEventSlim();
        terminal = start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "N5Terminal.dll")}\" {terminalEnd} --update-to {PendingVersion}");
        terminal.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.Contains("ready")) ready.Set(); };
        terminal.BeginOutputReadLine();
        Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "the terminal stand-in did not start");

        InitResult = N5Core.getInstance().initN5Core(ecr, "9600", "8", "One", "None", "");
    }

    private static Process start(string fileName, string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true };
        return Process.Start(info);
    }

    public void Dispose()
    {
        terminal.Kill();
        socat.Kill();
        terminal.WaitForExit();
        socat.WaitForExit();
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("terminal")]
public class TerminalCollection : ICollectionFixture<TerminalFixture>
{
}
