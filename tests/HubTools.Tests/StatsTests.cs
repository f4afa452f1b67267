/*
 * Checks the monitor's stats stream: CPU in range, RAM against /proc/meminfo, and GPU load taken
 * from the engine counter file named by GPU_ENGINES, also under the 32-bit build and with no such
 * file; a second test checks that the monitor exits when its stdin closes or its parent process
 * ends.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace HubTools.Tests;

public class StatsTests {
    /// <summary>
    /// Every counter item shares this adapter prefix; after it come the engine index and the engine
    /// type, and each line ends with the value.
    /// </summary>
    const string Adapter = "luid_0x00000000_0x0000C0F5_phys_0_eng_";

    /// <summary>
    /// Every stats report is checked to keep CPU within 0 to 100.
    /// </summary>
    static JsonElement S(Hub hub) {
        string line = hub.Next();
        Assert.StartsWith("S ", line);
        var s = JsonDocument.Parse(line.Substring(2)).RootElement;
        Assert.InRange(s.GetProperty("cpu").GetDouble(), 0, 100);
        return s;
    }

    /// <summary>
    /// The new content is written aside and moved over the old file, so the monitor never reads a
    /// half-written file.
    /// </summary>
    static void Engines(string file, string lines) {
        File.WriteAllText(file + ".new", lines);
        File.Move(file + ".new", file, true);
    }

    [Fact]
    public void StreamsCpuGpuAndRam() {
        using var hub = new Hub();
        string engines = Path.Combine(hub.Home, "engines.txt");
        // Engine 0 carries 30 + 25 = 55 across two processes and engine 3 carries 40; the test
        // expects the busiest engine, 55, not the sum of all.
        Engines(engines, $"pid_42_{Adapter}0_engtype_3D 30\npid_43_{Adapter}0_engtype_3D 25\npid_42_{Adapter}3_engtype_VideoDecode 40\n");
        hub.Env["GPU_ENGINES"] = engines;
        hub.Start("monitor", Environment.ProcessId.ToString());
        hub.Send("stats 1");

        var s = S(hub);
        long total = s.GetProperty("ramTotal").GetInt64(), used = s.GetProperty("ramUsed").GetInt64();
        string memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        // MemTotal is given in kB, hence the factor 1024.
        Assert.Equal(long.Parse(memTotal.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024, total);
        Assert.InRange(used, 1, total);
        Assert.Equal(Math.Round(used * 100.0 / total, 2), s.GetProperty("ram").GetDouble(), 2);
        Assert.Equal(55, s.GetProperty("gpu").GetDouble());

        // 80 + 45 = 125 on one engine, which the test expects reported as 100.
        Engines(engines, $"pid_42_{Adapter}0_engtype_3D 80\npid_43_{Adapter}0_engtype_3D 45\n");
        Assert.Equal(100, S(hub).GetProperty("gpu").GetDouble());

        // Busy threads on every core: a whole interval later the machine's CPU is mostly busy.
        bool stop = false;
        // Volatile reads keep each spinning loop seeing the stop flag once it is set.
        var spin = Enumerable.Range(0, Environment.ProcessorCount).Select(_ => new Thread(() => { while (!Volatile.Read(ref stop)) { } })).ToList();
        spin.ForEach(t => t.Start());
        S(hub);
        double busy = S(hub).GetProperty("cpu").GetDouble();
        Volatile.Write(ref stop, true);
        spin.ForEach(t => t.Join());
        Assert.True(busy > 50, $"cpu {busy} while every core was busy");
        // Stats 0 stops the reports; none may come within three seconds.
        hub.Send("stats 0");
        Assert.Null(hub.Next(3));

        // A 32-bit helper reads the same counter items.
        Engines(engines, $"pid_42_{Adapter}0_engtype_3D 30\npid_43_{Adapter}0_engtype_3D 25\n");
        // The 32-bit build reads the same file and must give the same 55.
        using var x86 = new Hub { X86 = true };
        x86.Env["GPU_ENGINES"] = engines;
        x86.Start("monitor", Environment.ProcessId.ToString());
        x86.Send("stats 1");
        Assert.Equal(55, S(x86).GetProperty("gpu").GetDouble());

        using var noGpu = new Hub();
        noGpu.Start("monitor", Environment.ProcessId.ToString());
        noGpu.Send("stats 1");
        // Hub removes GPU_ENGINES by default, and with no counter file GPU is reported as -1.
        Assert.Equal(-1, S(noGpu).GetProperty("gpu").GetDouble());
    }

    [Fact]
    public void EndsWhenStdinClosesOrTheParentExits() {
        using var hub = new Hub();
        hub.Start("monitor", Environment.ProcessId.ToString());
        hub.Send("stats 1");
        S(hub);
        hub.Process.StandardInput.Close();
        Assert.True(hub.Process.WaitForExit(10000), "still running after stdin closed");

        // The same Hub is started again; its previous process has already exited.
        using var parent = Process.Start("sleep", "600");
        hub.Start("monitor", parent.Id.ToString());
        hub.Send("stats 1");
        S(hub);
        // Waiting for the killed parent ensures it is gone before the ten seconds for the monitor
        // begin.
        parent.Kill();
        parent.WaitForExit();
        Assert.True(hub.Process.WaitForExit(10000), "still running after its parent exited");
    }
}
