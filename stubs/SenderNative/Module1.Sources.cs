// Stand-in for the native sender engine (SenderNative): displays, application windows, capture
// selection, YouTube media, annotations, stats and the virtual audio device.
// - Displays and windows come from user32 where it exists (Windows). Where it does not (Linux,
//   where the tests run) the stand-in reports one 1920 x 1080 display named "Display 1", no
//   application windows, and any window handle as gone.
// - The extended-desktop framebuffer driver is not part of the stand-in: it is never found, and
//   sharing the extended desktop reports that the driver failed to start.
// - YouTube: nothing is fetched. A watch, youtu.be, shorts or embed link is accepted and what the
//   link holds is used: the video id is the title, the author is "YouTube", the thumbnail is the
//   id's image address; with no duration to be had every video plays as 10 minutes.
// - Stats: a second while sharing, a local report (node "Local") and one remote report per
//   connected receiver (node named after it), with the time and this process's CPU use. Nothing
//   is encoded or sent, so rates and latencies are 0; one frame a report: the local snapshot holds
//   the start and end of the stand-in's own report step, each receiver's snapshot of the same
//   frame the time its report was made. A capture collects the reports from start to stop into
//   StatsCapture-<id>.json in the output folder.
// - The virtual audio device is present while the installer stand-in's record
//   (LocalApplicationData/ZaltefenVAD/device.id) exists.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

internal static unsafe partial class Module1
{
    internal const int CaptureDisplay = 1, CaptureApplication = 2, CaptureExtendedDesktop = 3;
    internal const int MediaErrorNone = 0, MediaErrorInvalidLink = 1, MediaErrorVideoUnavailable = 2, MediaErrorReceiverUnsupported = 3, MediaErrorPlaybackFailed = 4;
    const double MediaDurationSeconds = 600;
    const string RecentYouTubeLinksKey = "RecentYouTubeLinks";

    internal sealed class CaptureState { public int Type; public int DisplayIndex; public long Hwnd; public bool RenderCursor; }
    internal sealed class AnnotationState { public int Tool; public string StrokeColor = "#FF0000"; public string FillColor = "#00000000"; }
    internal sealed class MediaState
    {
        public bool IsMediaOnly, Playing;
        public string VideoId;
        public int Status;
        public double Rate, Position;
    }

    // ---- displays ----

    struct Monitor { public string Name; public IntPtr Handle; public tagRECT Rect; }
    static List<Monitor> monitors = new List<Monitor>();
    static bool extendedDisplayRunning;

    delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);
    delegate bool WindowEnumProc(IntPtr hwnd, IntPtr data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEX { public int cbSize; public tagRECT rcMonitor; public tagRECT rcWork; public int dwFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] static extern bool EnumWindows(WindowEnumProc proc, IntPtr data);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr hwnd, out int processId);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    public static void APDisplayItemsUpdateDisplays()
    {
        var found = new List<Monitor>();
        try
        {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (handle, hdc, rect, data) =>
            {
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(MONITORINFOEX)) };
                GetMonitorInfo(handle, ref info);
                found.Add(new Monitor { Name = info.szDevice, Handle = handle, Rect = info.rcMonitor });
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            found.Add(new Monitor { Name = "Display 1", Handle = new IntPtr(1), Rect = new tagRECT { right = 1920, bottom = 1080 } });
        }
        monitors = found;
    }

    public static int APDisplayItemsGlobalMonitorCount() { return monitors.Count; }
    public static tagRECT APDisplayItemsRectForMonitorAtIndex(int idx) { return monitors[idx].Rect; }
    public static HMONITOR__* APDisplayItemsHandleForMonitorAtIndex(int idx) { return (HMONITOR__*)monitors[idx].Handle; }
    public static _SQString* APDisplayItemsNameForMonitorAtIndex(int idx) { return Borrow("monitorName", monitors[idx].Name); }

    public static void APDisplayItemsResolutionForMonitorAtIndex(int idx, int* width, int* height)
    {
        tagRECT rect = monitors[idx].Rect;
        *width = rect.right - rect.left;
        *height = rect.bottom - rect.top;
    }

    public static int APDisplayItemsMonitorForRect(tagRECT rect)
    {
        int cx = (rect.left + rect.right) / 2, cy = (rect.top + rect.bottom) / 2;
        return monitors.FindIndex(m => cx >= m.Rect.left && cx < m.Rect.right && cy >= m.Rect.top && cy < m.Rect.bottom);
    }

    public static int APDisplayItemsMonitorForHWND(HWND__* hwnd)
    {
        try
        {
            IntPtr handle = MonitorFromWindow((IntPtr)hwnd, 0);
            return monitors.FindIndex(m => m.Handle == handle);
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            return -1;
        }
    }

    public static bool APDisplayItemsHasClippedContentForWindow(HWND__* window) { return APDisplayItemsMonitorForHWND(window) < 0; }
    public static void APDisplayItemsSetExtendedDisplayRunning(bool running) { extendedDisplayRunning = running; }
    public static bool APDisplayItemsIsExtendedDisplayRunning() { return extendedDisplayRunning; }

    /// <summary>Windows to keep out of a display capture: this process's own when hideHost.</summary>
    public static void APDisplayItemsGetExcludeList(int* winCount, void** winList, HWND__* selectedApp, bool hideHost)
    {
        int mine = Process.GetCurrentProcess().Id;
        var windows = hideHost ? TopLevelWindows().Where(w => w.Value == mine && w.Key != (IntPtr)selectedApp).Select(w => w.Key).ToList() : new List<IntPtr>();
        *winCount = windows.Count;
        var list = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, windows.Count));
        for (int i = 0; i < windows.Count; i++) list[i] = windows[i];
        *winList = list;
    }

    // ---- application windows ----

    static List<KeyValuePair<IntPtr, int>> TopLevelWindows()
    {
        var windows = new List<KeyValuePair<IntPtr, int>>();
        try
        {
            EnumWindows((hwnd, data) =>
            {
                int processId;
                if (IsWindowVisible(hwnd) && GetWindowText(hwnd, new StringBuilder(2), 2) > 0)
                {
                    GetWindowThreadProcessId(hwnd, out processId);
                    windows.Add(new KeyValuePair<IntPtr, int>(hwnd, processId));
                }
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
        }
        return windows;
    }

    static bool WindowExists(long hwnd)
    {
        try
        {
            return IsWindow(new IntPtr(hwnd));
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            return false;
        }
    }

    static void FillApplication(Zaltefen.Native.APApplication* record, Process process, IntPtr hwnd, string windowName)
    {
        record->processID = process.Id;
        record->name = ToNativeString(process.ProcessName);
        record->windowName = ToNativeString(windowName);
        record->hwnd = hwnd.ToInt64();
        try { record->icon = SendMessage(hwnd, 0x7F, new IntPtr(2), IntPtr.Zero).ToInt64(); }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { record->icon = 0; }
        record->childCount = 0;
        record->children = null;
    }

    /// <summary>Processes with a main window, each with its visible titled windows as children.</summary>
    public static Zaltefen.Native.APApplication* APDisplayItemsCopyApplications(int* count)
    {
        var windows = TopLevelWindows();
        var processes = Process.GetProcesses().Where(p => { try { return p.MainWindowHandle != IntPtr.Zero; } catch (InvalidOperationException) { return false; } }).ToList();
        var list = (Zaltefen.Native.APApplication*)Marshal.AllocHGlobal(sizeof(Zaltefen.Native.APApplication) * Math.Max(1, processes.Count));
        for (int i = 0; i < processes.Count; i++)
        {
            Process process = processes[i];
            FillApplication(&list[i], process, process.MainWindowHandle, process.MainWindowTitle);
            var own = windows.Where(w => w.Value == process.Id).Select(w => w.Key).ToList();
            list[i].childCount = own.Count;
            list[i].children = (Zaltefen.Native.APApplication*)Marshal.AllocHGlobal(sizeof(Zaltefen.Native.APApplication) * Math.Max(1, own.Count));
            for (int c = 0; c < own.Count; c++)
            {
                var title = new StringBuilder(512);
                GetWindowText(own[c], title, title.Capacity);
                FillApplication(&list[i].children[c], process, own[c], title.ToString());
            }
        }
        *count = processes.Count;
        return list;
    }

    public static void APDisplayItemsReleaseApplications(Zaltefen.Native.APApplication* list, int count)
    {
        for (int i = 0; i < count; i++)
        {
            SQObjectRelease(list[i].name);
            SQObjectRelease(list[i].windowName);
            if (list[i].children != null) APDisplayItemsReleaseApplications(list[i].children, list[i].childCount);
        }
        Marshal.FreeHGlobal((IntPtr)list);
    }

    // ---- capture selection ----

    public static _APVideoWindowsCapture* APVideoWindowsCaptureCreate(int captureType, int displayIndex, HWND__* hwnd, bool renderCursor, bool useClassicDesktopCapture)
    {
        var capture = (_APVideoWindowsCapture*)Marshal.AllocHGlobal(sizeof(_APVideoWindowsCapture));
        capture->type = captureType;
        capture->displayIndex = displayIndex;
        capture->hwnd = (long)hwnd;
        capture->renderCursor = renderCursor ? 1 : 0;
        return capture;
    }

    public static void APVideoWindowsCaptureRelease(_APVideoWindowsCapture* capture)
    {
        if (capture != null) Marshal.FreeHGlobal((IntPtr)capture);
    }

    public static _APAudioWinCapture* APAudioWinCaptureCreate()
    {
        var capture = (_APAudioWinCapture*)Marshal.AllocHGlobal(sizeof(_APAudioWinCapture));
        capture->enabled = 1;
        return capture;
    }

    public static void APAudioWinCaptureRelease(_APAudioWinCapture* capture)
    {
        if (capture != null) Marshal.FreeHGlobal((IntPtr)capture);
    }

    /// <summary>Hands the capture to the engine; an annotation overlay on another source is dismissed.</summary>
    public static void DTSenderControllerSetVideoCapture(_DTSenderController* controller, _APVideoWindowsCapture* capture, _APAudioWinCapture* audioCapture)
    {
        Engine engine = E(controller);
        CaptureState state = engine.Capture;
        bool sourceChanged = state.Type != capture->type || state.DisplayIndex != capture->displayIndex || state.Hwnd != capture->hwnd;
        state.Type = capture->type;
        state.DisplayIndex = capture->displayIndex;
        state.Hwnd = capture->hwnd;
        state.RenderCursor = capture->renderCursor != 0;
        engine.Media.IsMediaOnly = false;
        if (sourceChanged) DismissAnnotationOverlay(engine);
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTSender", "Capture type " + state.Type + ", display " + state.DisplayIndex + ", window " + state.Hwnd);
    }

    public static bool SQExtFramebufferDriverExists() { return false; }

    public static bool DTSenderControllerIsExtendedDesktopAllowed(_DTSenderController* controller)
    {
        return (bool?)Customization["extendedDesktopAllowed"] ?? true;
    }

    /// <summary>Content that is gone stops sharing: every receiver disconnects.</summary>
    static void CheckLostContent(Engine engine)
    {
        CaptureState state = engine.Capture;
        if (engine.Media.IsMediaOnly || !engine.Receivers.Any(r => Info((__APDevice*)r).Connected == 1)) return;
        string message = null;
        if (state.Type == CaptureApplication && !WindowExists(state.Hwnd)) message = "The shared application window was closed.";
        else if (state.Type == CaptureExtendedDesktop && !SQExtFramebufferDriverExists()) message = "Failed to start extended display driver.";
        if (message == null) return;
        _SQString* str = ToNativeString(message);
        engine.Sender.lostContent?.Invoke(engine.Context, str);
        SQObjectRelease(str);
        DisconnectAll(engine);
    }

    // ---- YouTube media ----

    static readonly Regex youTubeLink = new Regex(@"^(https?://)?(www\.|m\.)?(youtube\.com/(watch\?(.*&)?v=|shorts/|embed/)|youtu\.be/)(?<id>[A-Za-z0-9_-]{11})([?&#/].*)?$", RegexOptions.IgnoreCase);

    public static bool DTSenderControllerResolveYouTubeLink(_DTSenderController* controller, _SQString* link)
    {
        Engine engine = E(controller);
        string url = (FromNativeString(link) ?? "").Trim();
        Match match = youTubeLink.Match(url);
        MediaState media = engine.Media;
        if (!match.Success)
        {
            media.Status = MediaErrorInvalidLink;
            Log(_SQLogLevel.SQLOG_LEVEL_WARNING, "DTYouTube", "Not a YouTube link: " + url);
            return false;
        }
        media.Status = MediaErrorNone;
        media.VideoId = match.Groups["id"].Value;
        media.IsMediaOnly = true;
        media.Position = 0;
        media.Rate = 0;
        DismissAnnotationOverlay(engine);
        Remember(engine, RecentYouTubeLinksKey, "url", new Dictionary<string, string> { { "title", media.VideoId }, { "url", url } });
        engine.Post(() => engine.Sender.finishedResolvingYouTubeLink?.Invoke(engine.Context, MediaErrorNone));
        return true;
    }

    /// <summary>JSON array of {"title","url"} objects, newest first.</summary>
    public static _SQString* DTSenderControllerGetRecentYouTubeLinks(_DTSenderController* controller)
    {
        return Borrow("recentYouTubeLinks", JsonConvert.SerializeObject(RecentList(E(controller), RecentYouTubeLinksKey)));
    }

    public static void DTSenderControllerClearRecentYouTubeLinks(_DTSenderController* controller)
    {
        ClearRecentList(E(controller), RecentYouTubeLinksKey);
    }

    public static int DTSenderControllerGetYouTubeLinkHandlerStatus(_DTSenderController* controller) { return E(controller).Media.Status; }
    public static _SQString* DTSenderControllerGetYouTubeLinkTitle(_DTSenderController* controller) { return Borrow("mediaTitle", E(controller).Media.VideoId ?? ""); }
    public static _SQString* DTSenderControllerGetYouTubeLinkAuthor(_DTSenderController* controller) { return Borrow("mediaAuthor", E(controller).Media.VideoId == null ? "" : "YouTube"); }

    public static _SQString* DTSenderControllerGetYouTubeLinkThumbnailUrl(_DTSenderController* controller)
    {
        string id = E(controller).Media.VideoId;
        return Borrow("mediaThumbnail", id == null ? "" : "https://img.youtube.com/vi/" + id + "/hqdefault.jpg");
    }

    public static double DTSenderControllerGetYouTubeLinkDuration(_DTSenderController* controller) { return E(controller).Media.VideoId == null ? 0 : MediaDurationSeconds; }
    public static bool DTSenderControllerGetIsYouTubeLinkLiveVideo(_DTSenderController* controller) { return false; }

    public static bool DTSenderControllerDoReceiversSupportYouTubePlayback(_DTSenderController* controller) { return SupportsYouTube(E(controller)); }

    static bool SupportsYouTube(Engine engine)
    {
        var chosen = engine.Receivers.Select(r => Info((__APDevice*)r)).Where(i => i.SpecificConnect && !i.SSPQueryFailed).ToList();
        return chosen.Count > 0 && chosen.All(i => i.SupportsYouTube);
    }

    public static bool DTSenderControllerGetIsMediaOnly(_DTSenderController* controller) { return E(controller).Media.IsMediaOnly; }

    public static void DTSenderControllerSetIsMediaOnly(_DTSenderController* controller, bool isMediaOnly)
    {
        MediaState media = E(controller).Media;
        media.IsMediaOnly = isMediaOnly;
        if (!isMediaOnly) media.Playing = false;
    }

    static void StartMediaIfNeeded(Engine engine)
    {
        MediaState media = engine.Media;
        if (!media.IsMediaOnly || media.Playing) return;
        if (!SupportsYouTube(engine))
        {
            engine.Post(() => engine.Sender.mediaError?.Invoke(engine.Context, MediaErrorReceiverUnsupported));
            return;
        }
        media.Playing = true;
        media.Rate = 1;
        PostMediaUpdate(engine);
    }

    static void PostMediaUpdate(Engine engine)
    {
        MediaState media = engine.Media;
        double rate = media.Rate, position = media.Position;
        engine.Post(() => engine.Sender.mediaUpdated?.Invoke(engine.Context, rate, MediaDurationSeconds, position));
    }

    static void AdvanceMedia(Engine engine, double seconds)
    {
        MediaState media = engine.Media;
        if (!media.Playing || media.Rate == 0) return;
        SetMediaPosition(engine, media.Position + seconds * media.Rate);
    }

    /// <summary>Past the end the video has finished playing.</summary>
    static void SetMediaPosition(Engine engine, double position)
    {
        MediaState media = engine.Media;
        media.Position = Math.Max(0, Math.Min(position, MediaDurationSeconds));
        PostMediaUpdate(engine);
        if (position >= MediaDurationSeconds && media.Playing)
        {
            media.Playing = false;
            media.Rate = 0;
            engine.Post(() => engine.Sender.mediaFinishedPlaying?.Invoke(engine.Context));
        }
    }

    public static void DTSenderControllerSetMediaPosition(_DTSenderController* controller, double position) { SetMediaPosition(E(controller), position); }

    public static void DTSenderControllerSetMediaRate(_DTSenderController* controller, double rate)
    {
        Engine engine = E(controller);
        engine.Media.Rate = Math.Max(0, rate);
        PostMediaUpdate(engine);
    }

    public static _SQString* DTMediaErrorString(int error)
    {
        string[] messages =
        {
            "",
            "The link is not a YouTube video link.",
            "The YouTube video is not available.",
            "One or more of the selected receivers can't play YouTube videos.",
            "The YouTube video could not be played.",
        };
        return Borrow("mediaError", error >= 0 && error < messages.Length ? messages[error] : "Unknown media error.");
    }

    // ---- annotations ----

    /// <summary>Tool 0 is none; another tool opens the overlay on the shared display.</summary>
    public static void DTSenderControllerSetAnnotationTool(_DTSenderController* controller, int tool) { E(controller).Annotation.Tool = tool; }
    public static void DTSenderControllerSetAnnotationStrokeColor(_DTSenderController* controller, _SQString* color) { E(controller).Annotation.StrokeColor = FromNativeString(color); }
    public static void DTSenderControllerSetAnnotationFillColor(_DTSenderController* controller, _SQString* color) { E(controller).Annotation.FillColor = FromNativeString(color); }
    public static void DTSenderControllerClearAnnotations(_DTSenderController* controller) { Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTAnnotation", "Annotations cleared"); }

    static void DismissAnnotationOverlay(Engine engine)
    {
        if (engine.Annotation.Tool == 0) return;
        engine.Annotation.Tool = 0;
        engine.Post(() => engine.Sender.annotationWindowDidEscape?.Invoke(engine.Context));
    }

    // ---- stats ----

    static TimeSpan lastCpu;
    static DateTime lastCpuTime = DateTime.UtcNow;

    /// <summary>A local report (the sender's stages) and one remote report per connected receiver.</summary>
    static void SendStatsReport(Engine engine)
    {
        DateTime now = DateTime.UtcNow;
        ulong tickStart = (ulong)((now - new DateTime(1970, 1, 1)).Ticks / 10);
        TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
        float usage = (float)(100.0 * (cpu - lastCpu).TotalSeconds / Math.Max(0.001, (now - lastCpuTime).TotalSeconds) / Environment.ProcessorCount);
        lastCpu = cpu;
        lastCpuTime = now;
        long micros = (now - new DateTime(1970, 1, 1)).Ticks / 10;
        var labels = new List<string> { LocalStatsLabel };
        labels.AddRange(engine.Receivers.Where(r => Info((__APDevice*)r).Connected == 1).Select(r => Info((__APDevice*)r).Name));
        ulong* stamps = stackalloc ulong[3];
        stamps[0] = tickStart;
        stamps[1] = (ulong)((DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / 10);
        engine.FramesReported++;
        foreach (string label in labels)
        {
            bool local = label == LocalStatsLabel;
            stamps[2] = (ulong)((DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / 10);
            _DTStatsReportNode node = new _DTStatsReportNode
            {
                label = ToNativeString(label),
                frameLifetimeSnapshotCount = local ? 2 : 1,
                frameLifetimeSnapshot = local ? stamps : stamps + 2,
                frameLifetimeSnapshotIndex = engine.FramesReported,
            };
            _DTStatsReport report = new _DTStatsReport
            {
                localTimeSeconds = (ulong)(micros / 1000000),
                localTimeMicroseconds = (ulong)(micros % 1000000),
                localTimestamp = (ulong)micros,
                cpuUsage = usage,
                nodeCount = 1,
                nodes = &node,
            };
            engine.Sender.statsReport?.Invoke(engine.Context, &report);
            SQObjectRelease(node.label);
            engine.StatsCapture?.Add(JsonConvert.SerializeObject(new { time = micros, cpuUsage = usage, node = label }));
        }
    }

    internal const string LocalStatsLabel = "Local";

    /// <summary>Starts collecting the stats reports for a capture.</summary>
    public static void DTSenderControllerStartStatsCapture(_DTSenderController* controller)
    {
        E(controller).StatsCapture = new List<string>();
    }

    /// <summary>Writes what was collected to the output folder and answers its id ("" when nothing was).</summary>
    public static void DTSenderControllerStopStatsCapture(_DTSenderController* controller)
    {
        Engine engine = E(controller);
        engine.Post(() =>
        {
            List<string> reports = engine.StatsCapture;
            engine.StatsCapture = null;
            string uuid = "";
            if (reports != null && reports.Count > 0)
            {
                uuid = Guid.NewGuid().ToString();
                File.WriteAllLines(Path.Combine(OutputFolder, "StatsCapture-" + uuid + ".json"), reports);
            }
            _SQString* str = ToNativeString(uuid);
            engine.Sender.statsCaptureUUID?.Invoke(engine.Context, str);
            SQObjectRelease(str);
        });
    }

    // ---- virtual audio device ----

    internal static string ZaltefenVADDeviceId()
    {
        string record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZaltefenVAD", "device.id");
        return File.Exists(record) ? File.ReadAllText(record).Trim() : null;
    }

    public static _SQString* APAudioGetZaltefenVADDeviceId() { string id = ZaltefenVADDeviceId(); return id == null ? null : Borrow("vad", id); }
}
