/*
 * Runs as either a one-shot command or a long-lived monitor, chosen by the first argument in Main.
 * In monitor mode the main thread reads command lines from stdin and flips volatile flags, while
 * separate threads poll performance counters, poll the current media session and watch the parent
 * process. A low-level mouse hook on its own message-pump thread turns clicks on the registered
 * rectangles into output lines. Every thread writes through Say, so each output line is one
 * prefixed record such as S, M, A, C or E. The recycle and startup commands print one ok:/error:
 * line or a JSON array, then exit.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;
using System.Globalization;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Microsoft.Win32;

// Small JSON helper. One-shot commands (recycle bin, startup programs) plus a
// persistent mode on stdin/stdout (plain text, ASCII JSON) streaming CPU/GPU/RAM
// and now-playing. Card clicks are detected by a low-level mouse hook on the
// desktop and reported as "C <id>" on stdout.
static class HubTools {
    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator in every emitted number, whatever
    /// the user's locale, so the JSON stays parseable.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly object sayLock = new object();

    /// <summary>
    /// The stats, media, control and hook-worker threads all write here, so the lock keeps lines
    /// from interleaving. The flush makes each line visible to the reading parent at once. Write
    /// failures, such as a closed pipe, are swallowed.
    /// </summary>
    static void Say(string s) {
        lock (sayLock) { try { Console.Out.WriteLine(s); Console.Out.Flush(); } catch { } }
    }
    static string J(string s) {
        if (s == null) return "\"\"";
        var b = new StringBuilder(s.Length + 8);
        b.Append('"');
        foreach (char c in s) {
            if (c == '"') b.Append("\\\"");
            else if (c == '\\') b.Append("\\\\");
            else if (c < 32 || c > 126) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
    /// <summary>
    /// JSON has no literal for NaN or Infinity, so those become "0". Other values are rounded to
    /// two places, so 33.3333 prints as "33.33". The -1 used for an unavailable CPU or GPU reading
    /// passes through as "-1".
    /// </summary>
    static string N(double v) {
        return (double.IsNaN(v) || double.IsInfinity(v)) ? "0" : Math.Round(v, 2).ToString(IC);
    }

    /// <summary>
    /// Called first in Main, before any coordinate or window call is made.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    // ------------ PDH: CPU + GPU load ------------

    const uint PDH_DOUBLE = 0x200, PDH_NOCAP100 = 0x8000;
    /// <summary>
    /// Query and counter handles shared by PdhInit, GpuLoad and StatsLoop, all on the stats thread.
    /// Zero means not opened or not available.
    /// </summary>
    static IntPtr pdhQ = IntPtr.Zero, pdhCpu = IntPtr.Zero, pdhGpu = IntPtr.Zero;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhOpenQuery(string src, IntPtr user, out IntPtr q);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhAddEnglishCounter(IntPtr q, string path, IntPtr user, out IntPtr c);
    [DllImport("pdh.dll")]
    static extern uint PdhCollectQueryData(IntPtr q);
    [DllImport("pdh.dll")]
    static extern uint PdhGetFormattedCounterValue(IntPtr c, uint fmt, IntPtr type, out PDH_VALUE v);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhGetFormattedCounterArray(IntPtr c, uint fmt, ref uint buf, out uint count, IntPtr items);
    [StructLayout(LayoutKind.Sequential)]
    struct PDH_VALUE { public uint Status; public uint pad; public double Value; }

    /// <summary>
    /// Returns at once after a successful open. If the open fails, pdhQ is reset to zero, so the
    /// next stats tick tries again.
    /// </summary>
    static void PdhInit() {
        if (pdhQ != IntPtr.Zero) return;
        if (PdhOpenQuery(null, IntPtr.Zero, out pdhQ) != 0) { pdhQ = IntPtr.Zero; return; }
        // Processor Utility (what Task Manager/perfmon call CPU) with a fallback.
        if (PdhAddEnglishCounter(pdhQ, @"\Processor Information(_Total)\% Processor Utility", IntPtr.Zero, out pdhCpu) != 0)
            PdhAddEnglishCounter(pdhQ, @"\Processor(_Total)\% Processor Time", IntPtr.Zero, out pdhCpu);
        // The wildcard instance expands to many instances, one per engine and process. GpuLoad
        // regroups them by parsing their names.
        PdhAddEnglishCounter(pdhQ, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out pdhGpu);
        // This first collect primes the query: percentage counters are computed from two samples,
        // so readings become meaningful after the next collect in StatsLoop.
        PdhCollectQueryData(pdhQ);
    }

    // GPU engines belong to adapters (LUID); sum the instances per adapter and
    // engine type and report the busiest, capped at 100.
    static double GpuLoad() {
        // -1 tells the consumer there is no GPU figure, as opposed to a real 0.
        if (pdhGpu == IntPtr.Zero) return -1;
        uint buf = 0, n;
        // Called with a zero buffer size and null buffer, PDH only reports the number of bytes
        // needed in buf.
        PdhGetFormattedCounterArray(pdhGpu, PDH_DOUBLE | PDH_NOCAP100, ref buf, out n, IntPtr.Zero);
        // Nothing to read is reported as 0 load.
        if (buf == 0) return 0;
        IntPtr mem = Marshal.AllocHGlobal((int)buf);
        var byAdapter = new Dictionary<string, double>();
        try {
            // The second call fills mem with n items. The instance name strings live in the same
            // block, so they are freed with it in the finally.
            if (PdhGetFormattedCounterArray(pdhGpu, PDH_DOUBLE | PDH_NOCAP100, ref buf, out n, mem) != 0) return 0;
            // Each PDH_FMT_COUNTERVALUE_ITEM_W is a name pointer followed by an 8-byte-aligned
            // PDH_FMT_COUNTERVALUE (4-byte status, padding, 8-byte double). On 64-bit that is 8 +
            // 16 = 24 bytes; on 32-bit it is 4 + 4 padding + 16 = 24 too.
            int item = 24; // PDH_FMT_COUNTERVALUE_ITEM_W
            for (int i = 0; i < (int)n; i++) {
                // Items sit back to back at the fixed 24-byte stride computed above.
                IntPtr p = mem + i * item;
                string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p)) ?? "";
                // The status sits at offset 8 on both pointer sizes (on 32-bit after the 4 padding
                // bytes), and the double at off + 8.
                int off = 8; // struct: name ptr, pad to 8, then data
                uint status = (uint)Marshal.ReadInt32(p, off);
                // Only the two accepted status values count. Instances with any other status are
                // left out of the sums.
                if (status != 0 && status != 1) continue;
                double v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, off + 8));
                // Traced example: the name "pid_40_luid_0x0_0x9_phys_0_eng_3_engtype_3D" gives the
                // key "luid_0x0_0x9|3D". Every process on that adapter's 3D engines adds into the
                // same key, so two processes at 30% make 60.
                int l = name.IndexOf("luid_"), ph = name.IndexOf("_phys"), en = name.IndexOf("engtype_");
                // Skips names that lack any marker, or where "_phys" comes before "luid_".
                if (l < 0 || ph < l || en < 0) continue;
                string key = name.Substring(l, ph - l) + "|" + name.Substring(en + 8);
                double cur;
                byAdapter.TryGetValue(key, out cur);
                byAdapter[key] = cur + v;
            }
        } finally { Marshal.FreeHGlobal(mem); }
        // Starting at 0 means an empty dictionary reports 0. Sums above 100 are clipped on return.
        double best = 0;
        foreach (var kv in byAdapter) if (kv.Value > best) best = kv.Value;
        return Math.Min(100, best);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MEMSTATUS {
        /// <summary>
        /// Mirrors the native memory status structure. dwLength must hold the struct size before
        /// the call, which StatsLoop sets.
        /// </summary>
        public uint dwLength, dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys;
        public ulong ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MEMSTATUS m);

    /// <summary>
    /// Written by the stdin reader in Monitor and read by the worker loops; volatile makes each
    /// loop see changes promptly.
    /// </summary>
    static volatile bool statsOn = false, mediaOn = false;

    /// <summary>
    /// While stats are off the loop only idles in 300 ms naps. Each active tick runs one collect,
    /// and the CPU and GPU figures are both read from that sample.
    /// </summary>
    static void StatsLoop() {
        while (running) {
            if (!statsOn) { Thread.Sleep(300); continue; }
            try {
                PdhInit();
                if (pdhQ != IntPtr.Zero) PdhCollectQueryData(pdhQ);
                double cpu = -1;
                PDH_VALUE v;
                // The CPU value stays -1 if there is no counter, the call fails, or the status is
                // not accepted. Otherwise it is clamped to 0–100.
                if (pdhCpu != IntPtr.Zero && PdhGetFormattedCounterValue(pdhCpu, PDH_DOUBLE | PDH_NOCAP100, IntPtr.Zero, out v) == 0
                    && (v.Status == 0 || v.Status == 1)) cpu = Math.Min(100, Math.Max(0, v.Value));
                MEMSTATUS m = new MEMSTATUS();
                m.dwLength = (uint)Marshal.SizeOf(typeof(MEMSTATUS));
                GlobalMemoryStatusEx(ref m);
                double gpu = GpuLoad();
                // Traced example: total 16 GiB and 4 GiB available give 12 GiB used and ram 75. A
                // zero total reports 0 instead of dividing by zero.
                ulong used = m.ullTotalPhys - m.ullAvailPhys;
                Say("S {\"cpu\":" + N(cpu) + ",\"gpu\":" + N(gpu) + ",\"ram\":" + N(m.ullTotalPhys > 0 ? used * 100.0 / m.ullTotalPhys : 0) + ",\"ramUsed\":" + used.ToString(IC) + ",\"ramTotal\":" + m.ullTotalPhys.ToString(IC) + "}");
            } catch (Exception e) { Say("E stats " + J(e.Message)); }
            // Sleeping in 100 ms slices lets "stats 0" or shutdown take effect within about 100 ms
            // instead of waiting out the full interval.
            for (int i = 0; i < 15 && running && statsOn; i++) Thread.Sleep(100); // ~1.5 s
        }
    }

    // ------------ Now Playing (GSMTC) ------------

    static GlobalSystemMediaTransportControlsSessionManager mgr;
    /// <summary>
    /// Set by the stdin commands and by Control to cut MediaLoop's wait short, so the next poll
    /// happens almost at once.
    /// </summary>
    static volatile bool mediaPoke = false;

    /// <summary>
    /// Blocks the calling thread by polling the WinRT operation every 4 ms. After 4 s it cancels
    /// the operation and throws TimeoutException. Any final status other than Completed, such as
    /// Error or Canceled, throws with that status in the message.
    /// </summary>
    static R Wait<R>(Windows.Foundation.IAsyncOperation<R> op) {
        var sw = Stopwatch.StartNew();
        while (op.Status == Windows.Foundation.AsyncStatus.Started) {
            if (sw.ElapsedMilliseconds > 4000) { try { op.Cancel(); } catch { } throw new TimeoutException(); }
            Thread.Sleep(4);
        }
        if (op.Status != Windows.Foundation.AsyncStatus.Completed) throw new Exception("async " + op.Status);
        return op.GetResults();
    }

    static GlobalSystemMediaTransportControlsSession Session() {
        // The manager is requested once and cached. Callers set mgr to null after errors, so the
        // next call requests a fresh one.
        if (mgr == null) mgr = Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
        return mgr.GetCurrentSession();
    }

    static long NowMs() { return UnixMs(DateTimeOffset.UtcNow); }

    /// <summary>
    /// An unset timestamp converts to a large negative number; MediaOnce replaces such values.
    /// </summary>
    static long UnixMs(DateTimeOffset d) { return (long)(d.ToUniversalTime() - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalMilliseconds; }

    /// <summary>
    /// Part of the snapshot of the last reported M line, together with lastPos, lastAt, lastState
    /// and lastKey.
    /// </summary>
    static bool lastPlaying = false;

    /// <summary>
    /// Sends an M line only when track, play state, duration or control availability change, or
    /// when the position jumps. Sends an A line with artwork only when the track itself changes.
    /// </summary>
    static void MediaOnce() {
        GlobalSystemMediaTransportControlsSession s = null;
        // A failure here drops the cached manager and is treated like having no session.
        try { s = Session(); } catch { mgr = null; }
        if (s == null) {
            // The "off" sentinel makes the off line go out once per transition. Clearing lastKey
            // makes the art be resent when a session appears again.
            if (lastState != "off") { Say("M {\"on\":false}"); lastState = "off"; lastKey = null; }
            return;
        }
        var p = Wait(s.TryGetMediaPropertiesAsync());
        var pi = s.GetPlaybackInfo();
        var tl = s.GetTimelineProperties();
        string app = s.SourceAppUserModelId ?? "";
        string title = p.Title ?? "", artist = p.Artist ?? "", album = p.AlbumTitle ?? "";
        // When a track has no artist, the album artist is used instead.
        if (artist.Length == 0) artist = p.AlbumArtist ?? "";
        bool playing = pi.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        // Duration and position are measured from StartTime and clamped at zero, so a timeline
        // reporting backwards yields 0 rather than a negative value.
        double dur = Math.Max(0, (tl.EndTime - tl.StartTime).TotalSeconds);
        double pos = Math.Max(0, (tl.Position - tl.StartTime).TotalSeconds);
        long at = UnixMs(tl.LastUpdatedTime);
        // Timestamps that are unset, not positive, or more than 5 s ahead of the clock are
        // replaced by the current time.
        if (at <= 0 || at > NowMs() + 5000) at = NowMs();
        var cc = pi.Controls;
        // key identifies the track by app, title and artist. state adds the playing flag, the
        // rounded duration and the three control-availability booleans. Position is left out, so
        // normal playback progress never changes state.
        string key = app + "\n" + title + "\n" + artist, state = key + "\n" + playing + "\n" + N(dur)
            + "\n" + (cc.IsPlayPauseToggleEnabled || cc.IsPlayEnabled || cc.IsPauseEnabled) + cc.IsNextEnabled + cc.IsPreviousEnabled;
        // expect is where the last reported position would be by now; projected is where the
        // session's position is by now. Example: 10 s was reported while playing and 5 s passed,
        // so expect is 15. If the session now says 40 and is playing, the 25 s gap counts as a
        // seek.
        double expect = lastPlaying ? lastPos + (NowMs() - lastAt) / 1000.0 : lastPos;
        double projected = playing ? pos + (NowMs() - at) / 1000.0 : pos;
        // Local views interpolate; only genuine seeks (or metadata changes) are worth a repaint.
        bool seek = Math.Abs(expect - projected) > 2.5;
        if (state == lastState && !seek) return;
        // The position baseline only moves when a line is sent, so small drifts accumulate until
        // they cross 2.5 s.
        lastState = state; lastPos = pos; lastAt = at; lastPlaying = playing;
        Say("M {\"on\":true,\"app\":" + J(app) + ",\"title\":" + J(title) + ",\"artist\":" + J(artist) + ",\"album\":" + J(album) + ",\"playing\":" + (playing ? "true" : "false")
            + ",\"pos\":" + N(pos) + ",\"dur\":" + N(dur) + ",\"at\":" + at.ToString(IC) + ",\"canPlay\":" + (cc.IsPlayPauseToggleEnabled || cc.IsPlayEnabled || cc.IsPauseEnabled ? "true" : "false")
            + ",\"canNext\":" + (cc.IsNextEnabled ? "true" : "false") + ",\"canPrev\":" + (cc.IsPreviousEnabled ? "true" : "false") + "}");
        // Art is fetched once per track key. "-" tells the consumer there is no image.
        if (key != lastKey) {
            lastKey = key;
            string art = "-";
            try {
                if (p.Thumbnail != null) {
                    using (var rs = Wait(p.Thumbnail.OpenReadAsync())) {
                        ulong size = rs.Size;
                        // An empty thumbnail, or one of 4 MiB or more, is skipped and reported as
                        // "-".
                        if (size > 0 && size < 4 * 1024 * 1024) {
                            using (var reader = new DataReader(rs)) {
                                Wait(reader.LoadAsync((uint)size));
                                byte[] buf = new byte[size];
                                reader.ReadBytes(buf);
                                string ct = rs.ContentType;
                                // When the stream gives no image/ content type, bytes that start
                                // like a PNG header are labelled image/png; anything else is
                                // labelled image/jpeg.
                                if (string.IsNullOrEmpty(ct) || !ct.StartsWith("image/")) ct = (buf.Length > 3 && buf[0] == 0x89 && buf[1] == 0x50) ? "image/png" : "image/jpeg";
                                art = "data:" + ct + ";base64," + Convert.ToBase64String(buf);
                            }
                        }
                    }
                }
            } catch { art = "-"; }
            Say("A " + art);
        }
    }
    static string lastKey = null, lastState = null;
    static double lastPos = 0;
    static long lastAt = 0;

    /// <summary>
    /// Turning media off forgets the snapshot, so re-enabling resends everything. When on, it polls
    /// about once a second. A poke, a stop or shutdown cuts the wait short. Errors are reported as
    /// E lines and drop the cached manager.
    /// </summary>
    static void MediaLoop() {
        while (running) {
            if (!mediaOn) { lastState = null; lastKey = null; Thread.Sleep(300); continue; }
            try { MediaOnce(); } catch (Exception e) { Say("E media " + J(e.Message)); mgr = null; }
            for (int i = 0; i < 10 && running && mediaOn && !mediaPoke; i++) Thread.Sleep(100);
            mediaPoke = false;
        }
    }

    // play / next / prev, triggered by clicks
    static void Control(string what) {
        try {
            var s = Session();
            if (s != null) {
                if (what == "play") Wait(s.TryTogglePlayPauseAsync());
                else if (what == "next") Wait(s.TrySkipNextAsync());
                else if (what == "prev") Wait(s.TrySkipPreviousAsync());
            }
        } catch (Exception e) { Say("E ctl " + J(e.Message)); mgr = null; }
        Thread.Sleep(150);
        mediaPoke = true;
    }

    // ---------------- desktop click hooks ----------------

    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr mod, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct MSLL { public POINT pt; public uint mouseData, flags, time; public IntPtr extra; }

    /// <summary>
    /// A screen rectangle with a half-open range: x is included, x + w is not.
    /// </summary>
    struct Hit { public string id; public int x, y, w, h; }
    /// <summary>
    /// SetHits replaces the whole array, and the hook thread reads whichever array is current.
    /// </summary>
    static Hit[] hits = new Hit[0];
    static IntPtr hook = IntPtr.Zero;
    /// <summary>
    /// Press state carried from the button-down to the button-up event. It is only touched on the
    /// hook thread.
    /// </summary>
    static string downId = null;
    static POINT downPt;
    delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
    /// <summary>
    /// Kept in a static field so the delegate handed to native code stays reachable and is not
    /// garbage-collected while the hook is installed.
    /// </summary>
    static HookProc hookProc;

    /// <summary>
    /// The 64-char buffer is enough for the class names compared here.
    /// </summary>
    static string ClassOf(IntPtr h) {
        var sb = new StringBuilder(64); GetClassName(h, sb, 64); return sb.ToString();
    }
    /// <summary>
    /// A point counts as desktop only if it is over the icon list view inside SHELLDLL_DefView, or
    /// over the desktop shell windows themselves. A card covered by another application's window
    /// therefore does not react.
    /// </summary>
    static bool OnDesktop(POINT p) {
        IntPtr w = WindowFromPoint(p);
        if (w == IntPtr.Zero) return false;
        string c = ClassOf(w);
        if (c == "SysListView32") return ClassOf(GetParent(w)) == "SHELLDLL_DefView";
        return c == "SHELLDLL_DefView" || c == "WorkerW" || c == "Progman";
    }
    /// <summary>
    /// The first matching rectangle wins, in the order the spec listed them.
    /// </summary>
    static string HitAt(POINT p) {
        foreach (Hit h in hits)
            if (p.X >= h.x && p.X < h.x + h.w && p.Y >= h.y && p.Y < h.y + h.h) return h.id;
        return null;
    }
    /// <summary>
    /// A click counts only if the button goes down over a hit that is on the desktop, comes up over
    /// the same hit, and moves at most 8 px on each axis. Example: down at (100,100) and up at
    /// (105,96) reports the hit; up at (110,100) has moved 10 px and is dropped. The write is
    /// queued to the thread pool so the hook returns quickly. The event is always passed on, so the
    /// desktop still receives the click.
    /// </summary>
    static IntPtr OnMouse(int code, IntPtr w, IntPtr l) {
        try {
            // Negative codes must go straight to CallNextHookEx without processing.
            if (code >= 0) {
                int msg = w.ToInt32();
                if (msg == 0x0201 || msg == 0x0202) {
                    var ms = (MSLL)Marshal.PtrToStructure(l, typeof(MSLL));
                    if (msg == 0x0201) { // WM_LBUTTONDOWN
                        downId = HitAt(ms.pt); downPt = ms.pt;
                        if (downId != null && !OnDesktop(ms.pt)) downId = null;
                    } else { // WM_LBUTTONUP
                        string id = downId; downId = null;
                        if (id != null && Math.Abs(ms.pt.X - downPt.X) <= 8 && Math.Abs(ms.pt.Y - downPt.Y) <= 8 && HitAt(ms.pt) == id)
                            ThreadPool.QueueUserWorkItem(delegate { Say("C " + id); });
                    }
                }
            }
        } catch { }
        return CallNextHookEx(hook, code, w, l);
    }
    static Thread hookThread = null;
    static uint hookThreadId = 0;
    /// <summary>
    /// A low-level hook is called on the thread that installed it, so that thread must pump
    /// messages with GetMessage. The caller waits up to 2 s for ready so hookThreadId is set before
    /// HookStop might post to it. Does nothing if a hook thread already exists.
    /// </summary>
    static void HookStart() {
        if (hookThread != null) return;
        var ready = new ManualResetEvent(false);
        hookThread = new Thread(delegate() {
            hookThreadId = GetCurrentThreadId();
            hookProc = OnMouse;
            hook = SetWindowsHookEx(14 /* WH_MOUSE_LL */, hookProc, GetModuleHandle(null), 0);
            ready.Set();
            // GetMessage returns 0 on WM_QUIT and -1 on error; either ends the pump, and the hook
            // is removed on the same thread.
            MSG m; while (GetMessage(out m, IntPtr.Zero, 0, 0) > 0) { }
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }) { IsBackground = true };
        hookThread.Start();
        ready.WaitOne(2000);
    }
    /// <summary>
    /// Ends the pump loop with WM_QUIT, waits up to 2 s for it to unhook, and clears the field so a
    /// later HookStart can create a new thread.
    /// </summary>
    static void HookStop() {
        var t = hookThread; if (t == null) return;
        PostThreadMessage(hookThreadId, 0x0012 /* WM_QUIT */, IntPtr.Zero, IntPtr.Zero);
        t.Join(2000); hookThread = null;
    }
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint msg, IntPtr w, IntPtr l);
    [StructLayout(LayoutKind.Sequential)] struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }

    /// <summary>
    /// The spec is a list of "id:x:y:w:h" entries separated by ';'. For example
    /// "cpu:10:20:200:100;media:10:130:200:80" gives two hits. Entries with the wrong field count,
    /// non-integers or a non-positive size are skipped, and at most 24 are kept.
    /// </summary>
    static void SetHits(string spec) {
        var list = new List<Hit>();
        foreach (string part in (spec ?? "").Split(';')) {
            string[] f = part.Split(':');
            if (f.Length != 5) continue;
            int x, y, w, h;
            if (!int.TryParse(f[1], out x) || !int.TryParse(f[2], out y) || !int.TryParse(f[3], out w) || !int.TryParse(f[4], out h)) continue;
            if (w <= 0 || h <= 0) continue;
            list.Add(new Hit { id = f[0], x = x, y = y, w = w, h = h });
            if (list.Count >= 24) break;
        }
        hits = list.ToArray();
        // The hook is installed only while there is something to hit. An empty or invalid spec
        // removes it.
        if (hits.Length > 0) HookStart(); else HookStop();
    }

    // ---------------- persistent mode ----------------

    static volatile bool running = true;

    /// <summary>
    /// Runs the command loop on stdin. Recognised commands are "stats 1|0", "media 1|0", "ctl
    /// &lt;what&gt;", "hits &lt;spec&gt;" and "refresh"; anything else is ignored. End of input
    /// stops the workers and the hook.
    /// </summary>
    static int Monitor(int parent) {
        var statsT = new Thread(StatsLoop) { IsBackground = true }; statsT.Start();
        var mediaT = new Thread(MediaLoop) { IsBackground = true }; mediaT.Start();
        var watchT = new Thread(delegate() {
            while (running) {
                // If the parent has exited or cannot be looked up, the watcher stops waiting and
                // ends the process.
                try { if (Process.GetProcessById(parent).HasExited) break; } catch { break; }
                Thread.Sleep(2000);
            }
            // Environment.Exit ends the process even while the main thread is blocked in ReadLine.
            Environment.Exit(0);
        }) { IsBackground = true };
        watchT.Start();
        string line;
        while ((line = Console.ReadLine()) != null) {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (cmd == "stats") statsOn = (arg == "1");
            else if (cmd == "media") { mediaOn = (arg == "1"); mediaPoke = true; }
            else if (cmd == "ctl") ThreadPool.QueueUserWorkItem(delegate { Control(arg); });
            else if (cmd == "hits") SetHits(arg);
            else if (cmd == "refresh") { lastState = null; lastKey = null; mediaPoke = true; }
        }
        running = false; HookStop();
        return 0;
    }

    // ---------------- recycle bin ----------------

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string root, ref RBINFO info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

    /// <summary>
    /// With natural alignment there are 4 padding bytes after cbSize, so size sits at offset 8 and
    /// the struct is 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RBINFO { public int cbSize; public long size; public long items; }
    // A 32-bit shell32 packs SHQUERYRBINFO to 1 byte: 20 bytes, the size at offset 4.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct RBINFO32 { public int cbSize; public long size; public long items; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string root, ref RBINFO32 info);

    /// <summary>
    /// "empty" clears the bin for all drives, since the root is null. Any other argument queries it
    /// and prints "ok:&lt;items&gt;:&lt;bytes&gt;". Both paths return 0 and report failures as
    /// "error:" plus a hex code.
    /// </summary>
    static int Recycle(string what) {
        if (what == "empty") {
            int er = SHEmptyRecycleBin(IntPtr.Zero, null, 0x0001 | 0x0002 | 0x0004);
            // Already empty is not an error for the caller.
            Say(er == 0 || er == unchecked((int)0x8000FFFF) ? "ok:emptied" : "error:" + er.ToString("X"));
            return 0;
        }
        var info = new RBINFO(); info.cbSize = Marshal.SizeOf(typeof(RBINFO));
        var info32 = new RBINFO32(); info32.cbSize = Marshal.SizeOf(typeof(RBINFO32));
        // The layout passed must match the loaded shell32, which is chosen by pointer size.
        int rc = IntPtr.Size == 4 ? SHQueryRecycleBin(null, ref info32) : SHQueryRecycleBin(null, ref info);
        // The 32-bit results are copied into the common struct so one output line serves both
        // cases.
        if (IntPtr.Size == 4) { info.size = info32.size; info.items = info32.items; }
        Say(rc == 0 ? "ok:" + info.items.ToString(IC) + ":" + info.size.ToString(IC) : "error:" + rc.ToString("X"));
        return 0;
    }

    // ---------------- startup programs ----------------

    // Both shapes Windows uses: Run keys (value = command line) and folders
    // containing .lnk shortcuts (also keyed off StartupApproved, where the
    // shortcut's name is the flag name). Disabling flips the StartupApproved
    // byte rather than deleting anything.
    const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RUN32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    const string APPROVED = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    static string UserStartup() { return Environment.GetFolderPath(Environment.SpecialFolder.Startup); }
    static string CommonStartup() { return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup); }

    /// <summary>
    /// Maps each source to its approval key: hkcu to the user's Run, ufolder to the user's
    /// StartupFolder, hklm to the machine's Run, hklm32 to the machine's Run32, and cfolder to the
    /// machine's StartupFolder. Writing creates the key if needed; reading returns null when it is
    /// absent.
    /// </summary>
    static RegistryKey ApprovedKey(string src, bool write) {
        RegistryKey root = (src == "hkcu" || src == "ufolder") ? Registry.CurrentUser : Registry.LocalMachine;
        string sub = APPROVED + (src == "hklm32" ? "Run32" : (src == "ufolder" || src == "cfolder") ? "StartupFolder" : "Run");
        return write ? root.CreateSubKey(sub) : root.OpenSubKey(sub);
    }

    // Byte 0 even (0x02/0x06) or absent means enabled; odd (0x03/0x07) disables.
    static bool Enabled(string src, string name) {
        // A missing key, missing value, non-binary or empty value, or any error all count as
        // enabled.
        try {
            using (RegistryKey k = ApprovedKey(src, false)) {
                if (k == null) return true;
                object v = k.GetValue(name);
                byte[] b = v as byte[];
                return b == null || b.Length == 0 || (b[0] & 0x01) == 0;
            }
        } catch { return true; }
    }

    // Executable path out of a Run key value: quoted if quoted, else up to
    // ".exe". Command lines with switches after the .exe still resolve.
    // Environment strings are expanded here; startup commands commonly
    // point into %ProgramFiles%, which is literal in the raw value.
    static string ExeOf(string cmd) {
        // Variables are expanded before parsing. Traced examples: "\"C:\\A B\\x.exe\" -min" gives
        // C:\A B\x.exe, "C:\\x.exe /s" gives C:\x.exe, and "foo bar" gives foo.
        cmd = Environment.ExpandEnvironmentVariables((cmd ?? "").Trim());
        // An unclosed or empty quoted part falls back to the command with its quotes trimmed.
        if (cmd.StartsWith("\"")) { int e = cmd.IndexOf('"', 1); return e > 1 ? cmd.Substring(1, e - 1) : cmd.Trim('"'); }
        int x = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // A match at position 0 is ignored, so ".exe" alone does not count as a path.
        if (x > 0) return cmd.Substring(0, x + 4);
        int sp = cmd.IndexOf(' ');
        return sp > 0 ? cmd.Substring(0, sp) : cmd;
    }

    // Shortcut target without depending on Shell32's WSH interop.
    static string LinkTarget(string lnk) {
        // Late-bound COM through the WScript.Shell ProgID. Any failure, including a missing
        // ProgID, yields "" and the entry shows as having no existing target.
        try {
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            object o = Activator.CreateInstance(shell);
            object sc = shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { lnk });
            return (string)sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) ?? "";
        } catch { return ""; }
    }

    /// <summary>
    /// Appends one JSON object to the array under construction. A comma is added only when the
    /// builder already holds more than the opening "[". File description and company stay empty
    /// when exe is blank, missing or unreadable. The on flag looks up the approval value under
    /// name; for folder entries that is the file name including its extension.
    /// </summary>
    static void Describe(StringBuilder o, string src, string name, string cmd, string exe) {
        string desc = "", company = "";
        try {
            if (exe.Length > 0 && System.IO.File.Exists(exe)) {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(exe);
                desc = (fvi.FileDescription ?? "").Trim();
                company = (fvi.CompanyName ?? "").Trim();
            }
        } catch { }
        if (o.Length > 1) o.Append(',');
        o.Append("{\"src\":" + J(src) + ",\"name\":" + J(name) + ",\"cmd\":" + J(cmd) + ",\"exe\":" + J(exe)
            + ",\"exists\":" + (exe.Length > 0 && System.IO.File.Exists(exe) ? "true" : "false")
            + ",\"desc\":" + J(desc) + ",\"company\":" + J(company) + ",\"on\":" + (Enabled(src, name) ? "true" : "false") + "}");
    }

    /// <summary>
    /// Values are read without expanding environment names, so cmd shows the stored text, while
    /// ExeOf expands them to find the file. The unnamed default value is skipped. An error stops
    /// that key silently, keeping entries already added.
    /// </summary>
    static void FromRun(StringBuilder o, RegistryKey root, string sub, string src) {
        try {
            using (RegistryKey k = root.OpenSubKey(sub)) {
                if (k == null) return;
                foreach (string name in k.GetValueNames()) {
                    if (string.IsNullOrEmpty(name)) continue;
                    string cmd = Convert.ToString(k.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                    Describe(o, src, name, cmd, ExeOf(cmd));
                }
            }
        } catch { }
    }

    /// <summary>
    /// Lists every file except desktop.ini. Shortcuts are resolved to their target; other files
    /// describe themselves. cmd holds the file's own path.
    /// </summary>
    static void FromFolder(StringBuilder o, string dir, string src) {
        try {
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return;
            foreach (string file in System.IO.Directory.GetFiles(dir)) {
                string fname = System.IO.Path.GetFileName(file);
                if (fname.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string target = fname.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? LinkTarget(file) : file;
                Describe(o, src, fname, file, target);
            }
        } catch { }
    }

    /// <summary>
    /// a[0] is "startup". "list" prints one JSON array covering both Run key sources and both
    /// startup folders. "set &lt;src&gt; &lt;name&gt; &lt;0|1&gt;" writes the approval value even
    /// if no entry by that name exists. Returns 0 on success, 1 on error and 2 on bad usage.
    /// </summary>
    static int Startup(string[] a) {
        if (a.Length >= 2 && a[1] == "list") {
            var o = new StringBuilder("[");
            FromRun(o, Registry.CurrentUser, RUN, "hkcu");
            FromRun(o, Registry.LocalMachine, RUN, "hklm");
            FromRun(o, Registry.LocalMachine, RUN32, "hklm32");
            FromFolder(o, UserStartup(), "ufolder");
            FromFolder(o, CommonStartup(), "cfolder");
            o.Append(']');
            Say(o.ToString());
            return 0;
        }
        if (a.Length >= 5 && a[1] == "set") {
            string src = a[2], name = a[3];
            bool on = a[4] == "1";
            if (src != "hkcu" && src != "hklm" && src != "hklm32" && src != "ufolder" && src != "cfolder") { Say("error:src"); return 1; }
            try {
                using (RegistryKey k = ApprovedKey(src, true)) {
                    // The value is 12 bytes: the flag byte first, then, when disabling, an 8-byte
                    // UTC file time starting at offset 4.
                    byte[] b = new byte[12];
                    b[0] = (byte)(on ? 0x02 : 0x03);
                    if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
                    k.SetValue(name, b, RegistryValueKind.Binary);
                }
                Say("ok:" + (on ? "1" : "0")); return 0;
            } catch (System.UnauthorizedAccessException) { Say("error:admin"); return 1; }
            catch (System.Security.SecurityException) { Say("error:admin"); return 1; }
            catch (Exception e) { Say("error:" + e.Message); return 1; }
        }
        Say("error:usage"); return 2;
    }

    // ---------------- entry ----------------

    static int Main(string[] args) {
        SetProcessDPIAware();
        try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
        if (args.Length == 0) { Say("usage: monitor <pid> | recycle query|empty | startup list|set"); return 2; }
        try {
            switch (args[0]) {
                case "monitor": return Monitor(args.Length > 1 ? int.Parse(args[1]) : 0);
                case "recycle": return Recycle(args.Length > 1 ? args[1] : "query");
                case "startup": return Startup(args);
            }
        } catch (Exception e) { Say("error:" + e.Message); return 1; }
        Say("error:unknown-command"); return 2;
    }
}
