/*
 * Seeds Run values where Mono keeps its registry under the test's HOME, one per-user and one
 * machine-wide, then checks the JSON that startup list prints and that startup set switches one
 * per-user entry off and on without touching the other; a second test checks exit codes and
 * messages for bad command lines.
 */
using System.Security;
using System.Text.Json;
using Xunit;

namespace HubTools.Tests;

public class StartupTests {
    // A Run value as Mono's registry stores it: values.xml in the key's folder.
    static void Seed(string hive, string name, string type, string value) {
        string dir = Path.Combine(hive, "software/microsoft/windows/currentversion/run");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"),
            $"<values>\n<value name=\"{name}\" type=\"{type}\">{SecurityElement.Escape(value)}</value>\n</values>\n");
    }

    static Dictionary<string, JsonElement> List(Hub hub) {
        var (code, json) = hub.Run("startup", "list");
        Assert.Equal(0, code);
        // Entries are keyed by name, so two entries with one name would make ToDictionary throw.
        return JsonDocument.Parse(json).RootElement.EnumerateArray().ToDictionary(e => e.GetProperty("name").GetString());
    }

    [Fact]
    public void ListsRunEntriesAndSwitchesOneOff() {
        using var hub = new Hub();
        string app = Path.Combine(hub.Home, "My Apps", "my app.exe"), tools = Path.Combine(hub.Home, "tools");
        Directory.CreateDirectory(Path.GetDirectoryName(app));
        File.WriteAllText(app, "");
        hub.Env["HUB_TOOLS"] = tools;
        // The quoted path holds spaces; the test expects exe to be that path without the quotes or
        // the --min argument.
        Seed(Path.Combine(hub.Home, ".mono/registry/CurrentUser"), "MyApp", "string", $"\"{app}\" --min");
        // An expand value: cmd keeps %HUB_TOOLS% as written while exe is expanded from the
        // environment; tool.exe is never created, so exists is false.
        Seed(Path.Combine(hub.Home, "machine/LocalMachine"), "Tool", "expand", "%HUB_TOOLS%/tool.exe /quiet");

        var list = List(hub);
        Assert.Equal("hkcu", list["MyApp"].GetProperty("src").GetString());
        Assert.Equal(app, list["MyApp"].GetProperty("exe").GetString());
        Assert.True(list["MyApp"].GetProperty("exists").GetBoolean());
        Assert.Equal("hklm", list["Tool"].GetProperty("src").GetString());
        Assert.Equal("%HUB_TOOLS%/tool.exe /quiet", list["Tool"].GetProperty("cmd").GetString());
        Assert.Equal(tools + "/tool.exe", list["Tool"].GetProperty("exe").GetString());
        Assert.False(list["Tool"].GetProperty("exists").GetBoolean());
        Assert.True(list["MyApp"].GetProperty("on").GetBoolean());

        // Set answers ok: with the new state, 0 or 1.
        Assert.Equal((0, "ok:0"), hub.Run("startup", "set", "hkcu", "MyApp", "0"));
        list = List(hub);
        Assert.False(list["MyApp"].GetProperty("on").GetBoolean());
        Assert.True(list["Tool"].GetProperty("on").GetBoolean());
        Assert.Equal((0, "ok:1"), hub.Run("startup", "set", "hkcu", "MyApp", "1"));
        Assert.True(List(hub)["MyApp"].GetProperty("on").GetBoolean());
        // A source other than hkcu or hklm exits with 1 rather than the 2 used for bad command
        // lines.
        Assert.Equal((1, "error:src"), hub.Run("startup", "set", "elsewhere", "MyApp", "0"));
    }

    [Fact]
    public void RejectsBadCommandLines() {
        using var hub = new Hub();
        Assert.Equal((2, "usage: monitor <pid> | recycle query|empty | startup list|set"), hub.Run());
        Assert.Equal((2, "error:unknown-command"), hub.Run("frobnicate"));
        // Set with its state argument missing.
        Assert.Equal((2, "error:usage"), hub.Run("startup", "set", "hkcu", "MyApp"));
    }
}
