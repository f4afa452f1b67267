using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace HubTools.Tests;

// Starts the built hubtools.exe under mono, as the desktop app does, with HOME, the machine
// registry and the stand-ins' settings in a temporary folder, and reads its lines with a time limit.
sealed class Hub : IDisposable {
    static readonly string Exe = typeof(Hub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HubToolsExe").Value;
    public readonly string Home = Directory.CreateTempSubdirectory("hubtools-").FullName;
    // null removes a variable that the machine may have set.
    public readonly Dictionary<string, string> Env = new() { ["MEDIA_SESSION"] = null, ["GPU_ENGINES"] = null, ["XDG_DATA_HOME"] = null };
    // true: the 32-bit Mono that .ci/run unpacks runs the copy of hubtools.exe beside 32-bit stand-ins.
    public bool X86;
    public Process Process;
    BlockingCollection<string> lines;

    public void Start(params string[] args) {
        var psi = new ProcessStartInfo(X86 ? "/opt/mono32/usr/bin/mono-sgen" : "mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(X86 ? Path.Combine(Path.GetDirectoryName(Exe), "x86", "hubtools.exe") : Exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Home, "machine");
        foreach (var kv in Env) if (kv.Value == null) psi.Environment.Remove(kv.Key); else psi.Environment[kv.Key] = kv.Value;
        var mine = lines = new BlockingCollection<string>();
        Process = Process.Start(psi);
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) mine.Add(e.Data); };
        Process.BeginOutputReadLine();
    }

    public void Send(string line) => Process.StandardInput.WriteLine(line);

    // The next line, or null when none comes within the time limit.
    public string Next(double seconds = 10) => lines.TryTake(out string l, TimeSpan.FromSeconds(seconds)) ? l : null;

    // Runs a one-shot command with stdin closed: exit code and all it printed.
    public (int Code, string Out) Run(params string[] args) {
        Start(args);
        Process.StandardInput.Close();
        Assert.True(Process.WaitForExit(30000), "hubtools did not exit");
        Process.WaitForExit();
        return (Process.ExitCode, string.Join("\n", lines));
    }

    public void Dispose() {
        try { Process?.Kill(); } catch (InvalidOperationException) { }
        Directory.Delete(Home, true);
    }
}
