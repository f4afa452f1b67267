using System.Diagnostics;
using Xunit;

namespace HubTools.Tests;

// Needs an X display ($DISPLAY; .ci/run starts Xvfb) with xdotool and xmessage.
public class ClickTests {
    static void XDo(string args) {
        using var p = Process.Start("xdotool", args);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void ClickOnABareCardPrintsItsId() {
        using var hub = new Hub();
        hub.Start("monitor", Environment.ProcessId.ToString());
        hub.Send("hits play:10:20:40:40;next:60:20:40:40");
        // The hook comes up on its own thread: click until it answers, then expect no more.
        string line = null;
        for (int i = 0; i < 10 && line == null; i++) {
            XDo("mousemove 25 35 click 1");
            line = hub.Next(1);
        }
        Assert.Equal("C play", line);
        Assert.Null(hub.Next(1));
        XDo("mousemove 75 35 click 1");
        Assert.Equal("C next", hub.Next());

        // A drag from one card to the other, then a click on a covered card: neither prints. The
        // pauses let the hook read each press before the pointer moves on (see stubs/user32.c).
        XDo("mousemove 25 35 mousedown 1 sleep 0.3 mousemove 75 35 sleep 0.3 mouseup 1 sleep 0.3");
        using var cover = Process.Start("xmessage", "-geometry 120x80+55+10 covered");
        try {
            XDo("search --sync --onlyvisible --class Xmessage");
            XDo("mousemove 75 35 click 1 sleep 0.3");
            XDo("mousemove 25 35 click 1");
            Assert.Equal("C play", hub.Next());
        } finally { cover.Kill(); }

        hub.Send("hits none");
        Thread.Sleep(1000);
        XDo("mousemove 25 35 click 1");
        Assert.Null(hub.Next(2));
    }
}
