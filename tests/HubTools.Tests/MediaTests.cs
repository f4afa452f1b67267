/*
 * Runs a monitor process against a session file that the stub WinRT session reads, asks for media
 * reports, checks the parsed JSON and the album-art line after it, then sends next and play
 * controls and checks each new report, and last deletes the file to see the session switch off.
 */
using System.Text.Json;
using Xunit;

namespace HubTools.Tests;

public class MediaTests {
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Each media report is one line, "M " then a JSON object; a missing line (null) or any other
    /// line fails the prefix check here.
    /// </summary>
    static JsonElement M(Hub hub) {
        string line = hub.Next();
        Assert.StartsWith("M ", line);
        return JsonDocument.Parse(line.Substring(2)).RootElement;
    }

    [Fact]
    public void MonitorReportsAndControlsTheSession() {
        using var hub = new Hub();
        string session = Path.Combine(hub.Home, "session.txt");
        File.WriteAllBytes(Path.Combine(hub.Home, "art.png"), Png);
        // Track 0 has art.png as its thumbnail; track 1 has an empty artist and an empty thumbnail
        // field, so after the skip the test expects the album artist as artist and "A -" as the
        // art line.
        File.WriteAllText(session, "app=Player.App\nstatus=Playing\nposition=12.5\ntrack=0\n"
            + "First Song|Some Artist|The Album||200|art.png\nSecond Song||Other Album|Album Guy|150|\n");
        hub.Env["MEDIA_SESSION"] = session;
        hub.Start("monitor", Environment.ProcessId.ToString());

        hub.Send("media 1");
        var m = M(hub);
        Assert.Equal("Player.App", m.GetProperty("app").GetString());
        Assert.Equal("First Song", m.GetProperty("title").GetString());
        Assert.True(m.GetProperty("playing").GetBoolean());
        Assert.Equal(12.5, m.GetProperty("pos").GetDouble());
        Assert.Equal(200, m.GetProperty("dur").GetDouble());
        Assert.True(m.GetProperty("canNext").GetBoolean());
        Assert.False(m.GetProperty("canPrev").GetBoolean());
        // The image type comes from the .png extension of the thumbnail file.
        Assert.Equal("A data:image/png;base64," + Convert.ToBase64String(Png), hub.Next());

        // Track 0 to 1 of two: next is no longer possible (1 + 1 < 2 is false) and previous now
        // is.
        hub.Send("ctl next");
        m = M(hub);
        Assert.Equal("Second Song", m.GetProperty("title").GetString());
        Assert.Equal("Album Guy", m.GetProperty("artist").GetString());
        Assert.False(m.GetProperty("canNext").GetBoolean());
        Assert.True(m.GetProperty("canPrev").GetBoolean());
        Assert.Equal("A -", hub.Next());

        // The session is still Playing, so the toggle turns it to Paused.
        hub.Send("ctl play");
        m = M(hub);
        Assert.Equal("Second Song", m.GetProperty("title").GetString());
        Assert.False(m.GetProperty("playing").GetBoolean());

        // Without the file no session is found, and the monitor reports it off without another
        // request.
        File.Delete(session);
        Assert.Equal("M {\"on\":false}", hub.Next());
    }
}
