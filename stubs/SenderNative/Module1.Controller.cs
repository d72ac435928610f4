// Stand-in for the native sender engine (SenderNative): the sender and config controllers.
// Nothing is captured, encoded or sent and no server is asked. Rooms come from Rooms/<CODE>.json
// beside the assembly (or Config.json bytes), receivers are the room's entries, and every answer
// (config, verified devices, connect, password, status, notifications) comes back through the
// registered callbacks on the controller's worker thread, in the order the engine would give it.
// The key-value store is kept in Ditto.kvstore / Ditto.secure.kvstore in the output folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static unsafe partial class Module1
{
    internal const int StatusNone = 0, StatusReadyToConnect = 1, StatusVerifyingConnectionInfo = 2, StatusConnecting = 3, StatusReadyToMirror = 4, StatusMirroring = 5;
    internal const int ErrorFailedToConnect = 1;
    internal const int LogCollectionNotificationTag = 1;
    const string RecentRoomCodesKey = "RecentRoomCodes";
    const string SavedPasswordKey = "SavedPassword.";

    /// <summary>What the engine keeps behind one _DTSenderController.</summary>
    internal sealed class Engine
    {
        public void* Context;
        public _DTSenderControllerCallbacks Sender;
        public _DTConfigControllerCallbacks Config;
        public bool HasConfig;
        public bool IsInstalled;
        public string ApiHost = "";
        public int ApiPort;
        public bool ApiUseHttps = true;
        public bool FullApiLogging;
        public float Volume = 1.0f;
        public JObject Room;
        public List<IntPtr> Receivers = new List<IntPtr>();
        public __APDevice* PasswordDevice;
        public readonly Dictionary<string, string>[] Stores = { new Dictionary<string, string>(), new Dictionary<string, string>() };
        public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        public Thread Worker;
        public volatile bool Released;
        public Timer Ticker;
        public MediaState Media = new MediaState();
        public List<string> StatsCapture;
        public ulong FramesReported;
        public CaptureState Capture = new CaptureState();
        public AnnotationState Annotation = new AnnotationState();
        public bool VadPresent;

        public void Post(Action action)
        {
            if (!Queue.IsAddingCompleted) Queue.Add(action);
        }
    }

    /// <summary>Keeps the device alive until the posted callback has run.</summary>
    static void PostForDevice(Engine engine, __APDevice* device, Action action)
    {
        APDeviceRetain(device);
        engine.Post(() =>
        {
            action();
            APDeviceRelease(device);
        });
    }

    static readonly Dictionary<int, Engine> engines = new Dictionary<int, Engine>();
    static int nextEngineId;

    internal static Engine E(_DTSenderController* controller)
    {
        lock (nativeLock) return engines[controller->id];
    }

    internal static Engine E(_DTConfigController* controller)
    {
        lock (nativeLock) return engines[controller->id];
    }

    // ---- lifetime ----

    public static _DTSenderController* DTSenderControllerCreate(void* context, _DTSenderControllerCallbacks callbacks, _SQString* outputFolder, bool isInstalled)
    {
        OutputFolder = FromNativeString(outputFolder);
        var engine = new Engine { Context = context, Sender = callbacks, IsInstalled = isInstalled };
        LoadStore(engine, false);
        LoadStore(engine, true);
        engine.VadPresent = ZaltefenVADDeviceId() != null;
        engine.Worker = new Thread(() => { foreach (var action in engine.Queue.GetConsumingEnumerable()) if (!engine.Released) action(); }) { IsBackground = true, Name = "DTSenderController" };
        engine.Worker.Start();
        var controller = (_DTSenderController*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(_DTSenderController));
        lock (nativeLock)
        {
            controller->id = ++nextEngineId;
            engines[controller->id] = engine;
        }
        engine.Ticker = new Timer(_ => engine.Post(() => Tick(engine)), null, 1000, 1000);
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTSender", "Controller created, output folder " + OutputFolder + ", installed: " + isInstalled);
        SetStatus(engine, StatusReadyToConnect);
        return controller;
    }

    public static _DTConfigController* DTConfigControllerCreate(_DTSenderController* sender, _DTConfigControllerCallbacks callbacks)
    {
        Engine engine = E(sender);
        engine.Config = callbacks;
        engine.HasConfig = true;
        var controller = (_DTConfigController*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(_DTConfigController));
        controller->id = sender->id;
        return controller;
    }

    public static void DTConfigControllerRelease(_DTConfigController* controller)
    {
        if (controller == null) return;
        E(controller).HasConfig = false;
        System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)controller);
    }

    /// <summary>
    /// Lets the worker run what it holds (for at most 2 s, as a callback may wait on the caller's
    /// thread), drops the rest, persists the stores and frees the controller.
    /// </summary>
    public static void DTSenderControllerRelease(_DTSenderController* controller)
    {
        if (controller == null) return;
        Engine engine = E(controller);
        engine.Ticker.Dispose();
        engine.Queue.CompleteAdding();
        if (Thread.CurrentThread != engine.Worker) engine.Worker.Join(2000);
        engine.Released = true;
        SaveStore(engine, false);
        SaveStore(engine, true);
        foreach (var receiver in engine.Receivers) APDeviceRelease((__APDevice*)receiver);
        lock (nativeLock) engines.Remove(controller->id);
        System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)controller);
    }

    static void SetStatus(Engine engine, int status)
    {
        engine.Post(() => engine.Sender.statusChanged?.Invoke(engine.Context, status));
    }

    // ---- API settings ----

    public static void DTSenderControllerSetApiHostAndPort(_DTSenderController* controller, _SQString* host, int port)
    {
        Engine engine = E(controller);
        engine.ApiHost = FromNativeString(host);
        engine.ApiPort = port;
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTSender", "API host " + engine.ApiHost + ":" + port);
    }

    public static void DTSenderControllerSetApiUseHttps(_DTSenderController* controller, bool useHttps)
    {
        E(controller).ApiUseHttps = useHttps;
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTSender", "API uses https: " + useHttps);
    }

    public static void DTSenderControllerEnableFullAPILogging(_DTSenderController* controller)
    {
        E(controller).FullApiLogging = true;
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTSender", "Full API logging enabled");
    }

    // ---- rooms ----

    internal static string RoomsFolder
    {
        get { return Path.Combine(Path.GetDirectoryName(typeof(Module1).Assembly.Location), "Rooms"); }
    }

    /// <summary>Looks the code up in Rooms/; answers 404 through the config callback when it is unknown.</summary>
    public static void DTSenderControllerGetConfigWithRoomCode(_DTSenderController* controller, _SQString* roomCode)
    {
        Engine engine = E(controller);
        string code = (FromNativeString(roomCode) ?? "").Trim().ToUpperInvariant();
        string file = Path.Combine(RoomsFolder, code + ".json");
        SetStatus(engine, StatusVerifyingConnectionInfo);
        JObject room = null;
        if (code.Length > 0 && code.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(file))
        {
            room = ParseRoom(File.ReadAllBytes(file));
        }
        if (room == null)
        {
            Log(_SQLogLevel.SQLOG_LEVEL_WARNING, "DTConfig", "Room code not found: " + code);
            engine.Post(() => { if (engine.HasConfig) engine.Config.configFailed?.Invoke(engine.Context, 404); });
            SetStatus(engine, StatusReadyToConnect);
            return;
        }
        ApplyRoom(engine, room);
        RememberRoomCode(engine, code, (string)room["roomName"] ?? code);
        engine.Post(() => { if (engine.HasConfig) engine.Config.configSucceeded?.Invoke(engine.Context); });
        QueryReceivers(engine);
    }

    /// <summary>Takes a room in the Rooms/ format from Config.json bytes; false when they can't be read.</summary>
    public static bool DTSenderControllerParseConfigInfo(_DTSenderController* controller, byte* bytes, int length)
    {
        Engine engine = E(controller);
        byte[] data = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy((IntPtr)bytes, data, 0, length);
        JObject room = ParseRoom(data);
        if (room == null)
        {
            Log(_SQLogLevel.SQLOG_LEVEL_ERROR, "DTConfig", "Config info could not be parsed");
            return false;
        }
        ApplyRoom(engine, room);
        QueryReceivers(engine);
        return true;
    }

    /// <summary>
    /// Null for content that can't be read: not JSON (a UTF-8 byte-order mark is allowed), no
    /// receivers, or a value of another type than the engine reads it as.
    /// </summary>
    static JObject ParseRoom(byte[] data)
    {
        try
        {
            var room = JObject.Parse(System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
            if (!(room["receivers"] is JArray)) return null;
            // What the engine reads later is read here once, so a value of another type refuses the room.
            foreach (JObject entry in room["receivers"].OfType<JObject>()) ReadReceiver(entry, new DeviceInfo());
            _ = (string)room["roomName"];
            _ = (bool?)room["overrideUsageData"];
            _ = (double?)room.SelectToken("customization.backgroundColorOffset");
            _ = (bool?)room.SelectToken("customization.infoButtonOpensHelpURL");
            _ = (bool?)room.SelectToken("customization.extendedDesktopAllowed");
            bool plainTexts = new[] { "helpDesk", "branding", "customization" }.All(key => !(room[key] is JObject section) || section.Values().All(value => value is JValue));
            return plainTexts ? room : null;
        }
        catch (Exception e)
        {
            Log(_SQLogLevel.SQLOG_LEVEL_ERROR, "DTConfig", "Room can't be read: " + e.Message);
            return null;
        }
    }

    /// <summary>Replaces the receivers; the worker reads them under the engine's lock.</summary>
    static void ApplyRoom(Engine engine, JObject room)
    {
        lock (engine) ApplyRoomLocked(engine, room);
    }

    static void ApplyRoomLocked(Engine engine, JObject room)
    {
        foreach (var receiver in engine.Receivers) APDeviceRelease((__APDevice*)receiver);
        engine.Receivers.Clear();
        engine.Room = room;
        foreach (JObject entry in room["receivers"].OfType<JObject>())
        {
            __APDevice* device = APDeviceCreate();
            DeviceInfo info = Info(device);
            ReadReceiver(entry, info);
            engine.Stores[1].TryGetValue(SavedPasswordKey + info.Identifier, out info.SavedPassword);
            engine.Receivers.Add((IntPtr)device);
        }
        Customization = DefaultCustomization();
        Customization.Merge(room["customization"] as JObject ?? new JObject());
    }

    static void ReadReceiver(JObject entry, DeviceInfo info)
    {
        info.Identifier = (string)entry["id"] ?? info.Identifier;
        info.Name = (string)entry["name"] ?? "";
        info.DisplayName = (string)entry["displayName"] ?? info.Name;
        info.IPAddress = (string)entry["address"] ?? "";
        info.DeviceType = DeviceTypeNumber((string)entry["type"]);
        info.Password = (string)entry["pin"] ?? (string)entry["password"];
        info.HasPin = entry["pin"] != null;
        info.SupportsYouTube = (bool?)entry["youTube"] ?? false;
        info.IsAudioEnabled = (bool?)entry["audio"] ?? true;
        info.AudioPort = (int?)entry["audioPort"] ?? 0;
        info.SSPQueryFailed = !((bool?)entry["online"] ?? true);
    }

    static readonly string[] deviceTypeNames = { "Unknown", "AppleTV", "Chromecast", "IMac", "Android", "Macbook", "MacMini", "MacPro", "PC", "QuickConnect" };

    static int DeviceTypeNumber(string name)
    {
        int index = Array.IndexOf(deviceTypeNames, name ?? "");
        return index < 0 ? 0 : index;
    }

    /// <summary>One verified-device callback per reachable receiver, then finished-queries.</summary>
    static void QueryReceivers(Engine engine)
    {
        var receivers = engine.Receivers.ToList();
        foreach (IntPtr receiver in receivers) APDeviceRetain((__APDevice*)receiver);
        engine.Post(() =>
        {
            bool allFailed = true;
            foreach (IntPtr receiver in receivers)
            {
                var device = (__APDevice*)receiver;
                DeviceInfo info = Info(device);
                _SQString* address = ToNativeString(info.IPAddress);
                _SQString* name = ToNativeString(info.Name);
                if (info.SSPQueryFailed)
                {
                    if (engine.HasConfig) engine.Config.queryFailed?.Invoke(engine.Context, address, 0, null);
                }
                else
                {
                    allFailed = false;
                    if (engine.HasConfig)
                    {
                        engine.Config.querySucceeded?.Invoke(engine.Context, address, 0, name);
                        engine.Config.verifiedDevice?.Invoke(engine.Context, device);
                    }
                }
                SQObjectRelease(address);
                SQObjectRelease(name);
                APDeviceRelease(device);
            }
            if (engine.HasConfig) engine.Config.finishedQueries?.Invoke(engine.Context, allFailed);
        });
        SetStatus(engine, StatusReadyToMirror);
    }

    /// <summary>
    /// The room's receivers, those whose query failed included (flagged SSPQueryFailed), retained
    /// for the caller, who releases each.
    /// </summary>
    public static __APDevice** DTSenderControllerCopyEndpoints(_DTSenderController* controller, int* count)
    {
        Engine engine = E(controller);
        var found = engine.Receivers.ToList();
        *count = found.Count;
        var list = (__APDevice**)System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, found.Count));
        for (int i = 0; i < found.Count; i++) list[i] = APDeviceRetain((__APDevice*)found[i]);
        return list;
    }

    public static bool DTSenderControllerIsOneOrMoreReceiversNotFound(_DTSenderController* controller)
    {
        return E(controller).Receivers.Any(r => Info((__APDevice*)r).SSPQueryFailed);
    }

    public static _SQString* DTSenderControllerGetRoomName(_DTSenderController* controller)
    {
        JObject room = E(controller).Room;
        return Borrow("roomName", room == null ? "" : (string)room["roomName"] ?? "");
    }

    static _SQString* RoomString(_DTSenderController* controller, string section, string key)
    {
        JObject room = E(controller).Room;
        string value = room == null ? null : (string)room.SelectToken(section + "." + key);
        return value == null ? null : Borrow(section + key, value);
    }

    public static _SQString* DTSenderControllerGetHelpEmail(_DTSenderController* controller) { return RoomString(controller, "helpDesk", "email"); }
    public static _SQString* DTSenderControllerGetHelpPhone(_DTSenderController* controller) { return RoomString(controller, "helpDesk", "phone"); }
    public static _SQString* DTSenderControllerGetHelpURL(_DTSenderController* controller) { return RoomString(controller, "helpDesk", "url"); }
    public static _SQString* DTSenderControllerGetHelpInfoMessage(_DTSenderController* controller) { return RoomString(controller, "helpDesk", "message"); }

    public static _SQString* DTSenderControllerGetDefaultHelpMessage()
    {
        return Borrow("defaultHelp", "Need help? Ask your IT help desk for the room code of the room you are in.");
    }

    public static _SQString* DTSenderControllerGetGenericReceiverTerm()
    {
        return Borrow("receiverTerm", "receiver");
    }

    /// <summary>The room's branding; the strings belong to the record until the next call.</summary>
    public static _DTBranding* DTSenderControllerGetBranding(_DTSenderController* controller)
    {
        var branding = (_DTBranding*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(_DTBranding));
        branding->bannerData = RoomString(controller, "branding", "bannerData");
        branding->brandName = RoomString(controller, "branding", "brandName");
        branding->color = RoomString(controller, "branding", "color");
        branding->logoData = RoomString(controller, "branding", "logoData");
        lock (nativeLock)
        {
            IntPtr old;
            if (borrowedStrings.TryGetValue("brandingRecord", out old)) System.Runtime.InteropServices.Marshal.FreeHGlobal(old);
            borrowedStrings["brandingRecord"] = (IntPtr)branding;
        }
        return branding;
    }

    // ---- customization (global, from the last room) ----

    static JObject Customization = DefaultCustomization();

    /// <summary>What the engine shows before a room brings its own.</summary>
    static JObject DefaultCustomization()
    {
        return new JObject
        {
            ["backgroundColorBegin"] = "#1BCFC9",
            ["backgroundColorEnd"] = "#0E8C88",
            ["backgroundColorOffset"] = 0.0,
            ["highlightColor"] = "#1BCFC9",
            ["connectText"] = "Enter the room code shown on the screen",
            ["connectTextColor"] = "#FFFFFF",
        };
    }

    static sbyte* CustomizationString(string key) { return BorrowCString("customization" + key, (string)Customization[key] ?? ""); }
    public static sbyte* DTCustomizationGetBrandingBackgroundColorBegin() { return CustomizationString("backgroundColorBegin"); }
    public static sbyte* DTCustomizationGetBrandingBackgroundColorEnd() { return CustomizationString("backgroundColorEnd"); }
    public static double DTCustomizationGetBrandingBackgroundColorOffset() { return (double?)Customization["backgroundColorOffset"] ?? 0.0; }
    public static sbyte* DTCustomizationGetBrandingHighlightColor() { return CustomizationString("highlightColor"); }
    public static sbyte* DTCustomizationGetBrandingConnectText() { return CustomizationString("connectText"); }
    public static sbyte* DTCustomizationGetBrandingConnectTextColor() { return CustomizationString("connectTextColor"); }
    public static sbyte* DTCustomizationGetCompanyDisplayName() { return CustomizationString("companyDisplayName"); }
    public static bool DTCustomizationGetInfoButtonOpensHelpURL() { return (bool?)Customization["infoButtonOpensHelpURL"] ?? false; }
    public static sbyte* DTCustomizationGetHelpURL() { return CustomizationString("helpURL"); }

    // ---- recent room codes ----

    static void RememberRoomCode(Engine engine, string code, string name)
    {
        Remember(engine, RecentRoomCodesKey, "rc", new Dictionary<string, string> { { "rc", code }, { "rn", name } });
    }

    /// <summary>Puts the entry first in a recent list kept in the store, dropping an older one with the same id and keeping 10.</summary>
    internal static void Remember(Engine engine, string listKey, string idKey, Dictionary<string, string> entry)
    {
        var recents = RecentList(engine, listKey).Where(r => !r.ContainsKey(idKey) || r[idKey] != entry[idKey]).ToList();
        recents.Insert(0, entry);
        lock (engine.Stores) engine.Stores[0][listKey] = JsonConvert.SerializeObject(recents.Take(10));
        SaveStore(engine, false);
    }

    internal static List<Dictionary<string, string>> RecentList(Engine engine, string listKey)
    {
        string json;
        lock (engine.Stores) engine.Stores[0].TryGetValue(listKey, out json);
        return json == null ? new List<Dictionary<string, string>>() : JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json);
    }

    internal static void ClearRecentList(Engine engine, string listKey)
    {
        lock (engine.Stores) engine.Stores[0].Remove(listKey);
        SaveStore(engine, false);
    }

    /// <summary>JSON array of {"rc","rn"} objects, newest first.</summary>
    public static _SQString* DTSenderControllerGetRecentRoomCodes(_DTSenderController* controller)
    {
        return Borrow("recentRoomCodes", JsonConvert.SerializeObject(RecentList(E(controller), RecentRoomCodesKey)));
    }

    public static void DTSenderControllerClearRecentRoomCodes(_DTSenderController* controller)
    {
        ClearRecentList(E(controller), RecentRoomCodesKey);
    }

    // ---- key-value store ----

    static string StorePath(bool secure)
    {
        return Path.Combine(OutputFolder, secure ? "Ditto.secure.kvstore" : "Ditto.kvstore");
    }

    static void LoadStore(Engine engine, bool secure)
    {
        string path = StorePath(secure);
        if (!File.Exists(path)) return;
        try
        {
            var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            if (values != null) engine.Stores[secure ? 1 : 0] = values;
        }
        catch (JsonException)
        {
            Log(_SQLogLevel.SQLOG_LEVEL_ERROR, "SQKVStore", "Unreadable store ignored: " + path);
        }
    }

    static void SaveStore(Engine engine, bool secure)
    {
        lock (engine.Stores) File.WriteAllText(StorePath(secure), JsonConvert.SerializeObject(engine.Stores[secure ? 1 : 0]));
    }

    public static void DTSenderControllerStoreValueInKVStore(_DTSenderController* controller, _SQString* key, _SQString* value, bool useSecure, bool deferPersist)
    {
        Engine engine = E(controller);
        lock (engine.Stores) engine.Stores[useSecure ? 1 : 0][FromNativeString(key)] = FromNativeString(value) ?? "";
        if (!deferPersist) SaveStore(engine, useSecure);
    }

    public static _SQString* DTSenderControllerGetValueFromKVStoreAsString(_DTSenderController* controller, _SQString* key, bool useSecure)
    {
        Engine engine = E(controller);
        string value;
        lock (engine.Stores) engine.Stores[useSecure ? 1 : 0].TryGetValue(FromNativeString(key) ?? "", out value);
        return value == null ? null : Borrow("kv", value);
    }

    public static void DTSenderControllerClearValueInKVStore(_DTSenderController* controller, _SQString* key, bool useSecure)
    {
        Engine engine = E(controller);
        lock (engine.Stores) engine.Stores[useSecure ? 1 : 0].Remove(FromNativeString(key) ?? "");
        SaveStore(engine, useSecure);
    }

    // ---- receivers and sharing ----

    public static void APDeviceSetSpecificConnect(__APDevice* device, bool specificConnect) { Info(device).SpecificConnect = specificConnect; }

    public static void DTSenderControllerSetAllDevicesToSpecificConnect(_DTSenderController* controller, bool specificConnect)
    {
        foreach (var receiver in E(controller).Receivers) Info((__APDevice*)receiver).SpecificConnect = specificConnect;
    }

    public static int DTSenderControllerGetConnectedDeviceCount(_DTSenderController* controller)
    {
        return E(controller).Receivers.Count(r => Info((__APDevice*)r).Connected == 1);
    }

    public static bool DTSenderControllerIsAnyDeviceConnected(_DTSenderController* controller)
    {
        return DTSenderControllerGetConnectedDeviceCount(controller) > 0;
    }

    /// <summary>When none of the chosen receivers can be reached, connecting fails.</summary>
    public static void DTSenderControllerConnectToSpecificDevices(_DTSenderController* controller)
    {
        Engine engine = E(controller);
        var chosen = engine.Receivers.Where(r => Info((__APDevice*)r).SpecificConnect).ToList();
        if (chosen.Count > 0 && chosen.All(r => Info((__APDevice*)r).SSPQueryFailed))
        {
            ConnectDevice(engine, (__APDevice*)chosen[0]);
            return;
        }
        foreach (var receiver in chosen)
        {
            ConnectAvailableDevice(engine, (__APDevice*)receiver);
        }
    }

    public static void DTSenderControllerConnectToAllDevices(_DTSenderController* controller)
    {
        Engine engine = E(controller);
        foreach (var receiver in engine.Receivers.ToList()) ConnectAvailableDevice(engine, (__APDevice*)receiver);
    }

    public static void DTSenderControllerConnectToDevice(_DTSenderController* controller, __APDevice* device)
    {
        ConnectDevice(E(controller), device);
    }

    /// <summary>Connecting several skips the receivers whose query failed.</summary>
    static void ConnectAvailableDevice(Engine engine, __APDevice* device)
    {
        if (Info(device).SSPQueryFailed)
        {
            Log(_SQLogLevel.SQLOG_LEVEL_WARNING, "DTSender", "Skipping unavailable receiver " + Info(device).Name);
            return;
        }
        ConnectDevice(engine, device);
    }

    /// <summary>A receiver that isn't reachable fails; one with a PIN or password asks for it first.</summary>
    static void ConnectDevice(Engine engine, __APDevice* device)
    {
        DeviceInfo info = Info(device);
        if (info.Connected == 1 || info.Connecting == 1) return;
        if (info.SSPQueryFailed)
        {
            PostForDevice(engine, device, () => engine.Sender.displayError?.Invoke(engine.Context, ErrorFailedToConnect, device));
            return;
        }
        info.Connecting = 1;
        if (!engine.Media.IsMediaOnly) SetStatus(engine, StatusConnecting);
        if (info.Password != null && info.SavedPassword != info.Password)
        {
            engine.PasswordDevice = device;
            PostForDevice(engine, device, () => engine.Sender.wantsPassword?.Invoke(engine.Context, device));
            return;
        }
        FinishConnect(engine, device);
    }

    static void FinishConnect(Engine engine, __APDevice* device)
    {
        DeviceInfo info = Info(device);
        info.Connecting = 0;
        info.Connected = 1;
        info.IsRecent = true;
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "DTSender", "Connected to " + info.Name);
        PostForDevice(engine, device, () => engine.Sender.didConnect?.Invoke(engine.Context, device));
        if (!engine.Media.IsMediaOnly) SetStatus(engine, StatusMirroring);
        StartMediaIfNeeded(engine);
    }

    /// <summary>The right password connects the receiver that asked; a wrong one asks again.</summary>
    public static void DTSenderControllerSetPassword(_DTSenderController* controller, _SQString* password)
    {
        Engine engine = E(controller);
        __APDevice* device = engine.PasswordDevice;
        if (device == null) return;
        if (FromNativeString(password) == Info(device).Password)
        {
            engine.PasswordDevice = null;
            FinishConnect(engine, device);
        }
        else
        {
            Log(_SQLogLevel.SQLOG_LEVEL_WARNING, "DTSender", "Wrong password for " + Info(device).Name);
            PostForDevice(engine, device, () => engine.Sender.wantsPassword?.Invoke(engine.Context, device));
        }
    }

    /// <summary>Kept in the secure store of the room's engine, so a later join doesn't ask again.</summary>
    public static void APDeviceSetSavedPassword(__APDevice* device, _SQString* password)
    {
        DeviceInfo info = Info(device);
        info.SavedPassword = FromNativeString(password);
        List<Engine> holders;
        lock (nativeLock) holders = engines.Values.Where(e => e.Receivers.Contains((IntPtr)device)).ToList();
        foreach (Engine engine in holders)
        {
            lock (engine.Stores) engine.Stores[1][SavedPasswordKey + info.Identifier] = info.SavedPassword ?? "";
            SaveStore(engine, true);
        }
    }

    public static void DTSenderControllerDisconnectFromDevice(_DTSenderController* controller, __APDevice* device)
    {
        DisconnectDevice(E(controller), device);
    }

    /// <summary>didDisconnect takes the program out of sharing; no status is posted.</summary>
    static void DisconnectDevice(Engine engine, __APDevice* device)
    {
        DeviceInfo info = Info(device);
        if (info.Connected == 0 && info.Connecting == 0) return;
        info.Connected = 0;
        info.Connecting = 0;
        if (engine.PasswordDevice == device) engine.PasswordDevice = null;
        PostForDevice(engine, device, () => engine.Sender.didDisconnect?.Invoke(engine.Context, device));
        if (!engine.Receivers.Any(r => Info((__APDevice*)r).Connected == 1)) engine.Media.Playing = false;
    }

    public static void DTSenderControllerDisconnectFromAllDevices(_DTSenderController* controller)
    {
        DisconnectAll(E(controller));
    }

    static void DisconnectAll(Engine engine)
    {
        foreach (var receiver in engine.Receivers.ToList()) DisconnectDevice(engine, (__APDevice*)receiver);
    }

    public static void DTSenderControllerSetVolumeLevel(_DTSenderController* controller, float volumeLevel)
    {
        E(controller).Volume = Math.Max(0f, Math.Min(1f, volumeLevel));
    }


    // ---- notifications and usage data ----

    /// <summary>Asks the user whether usage data may be collected.</summary>
    public static void DTSenderControllerActivateLogCollectionNotification(_DTSenderController* controller)
    {
        Engine engine = E(controller);
        engine.Post(() =>
        {
            _SQString* title = ToNativeString("Usage Data");
            _SQString* message = ToNativeString("Help improve the app by sending anonymous usage data?");
            engine.Sender.showNotification?.Invoke(engine.Context, title, message, LogCollectionNotificationTag);
            SQObjectRelease(title);
            SQObjectRelease(message);
        });
    }

    /// <summary>Response 1 confirms, 2 denies, 0 (closed) leaves the answer as it was.</summary>
    public static void DTSenderControllerSetResponseForNotification(_DTSenderController* controller, int tag, int response)
    {
        Engine engine = E(controller);
        if (tag != LogCollectionNotificationTag || response == 0) return;
        bool allowed = response == 1;
        engine.Stores[0]["LogCollectionResponse"] = allowed ? "1" : "0";
        SaveStore(engine, false);
        engine.Post(() => engine.Sender.notificationResponse?.Invoke(engine.Context, allowed));
    }

    public static bool DTSenderControllerGetLogCollectionResponse(_DTSenderController* controller)
    {
        string value;
        return E(controller).Stores[0].TryGetValue("LogCollectionResponse", out value) && value == "1";
    }

    public static bool DTSenderControllerGetIsOverridingLogCollectionDataUsage(_DTSenderController* controller)
    {
        JObject room = E(controller).Room;
        return room != null && ((bool?)room["overrideUsageData"] ?? false);
    }

    /// <summary>One id per install, made on first use and kept in the secure store.</summary>
    public static _SQString* DTSenderControllerGetUUIDString(_DTSenderController* controller)
    {
        Engine engine = E(controller);
        string uuid;
        if (!engine.Stores[1].TryGetValue("UUID", out uuid))
        {
            uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            engine.Stores[1]["UUID"] = uuid;
            SaveStore(engine, true);
        }
        return Borrow("uuid", uuid);
    }

    /// <summary>Once a second: stats while sharing, media position, and the audio device's presence.</summary>
    static void Tick(Engine engine)
    {
        lock (engine) TickLocked(engine);
    }

    static void TickLocked(Engine engine)
    {
        if (engine.Receivers.Any(r => Info((__APDevice*)r).Connected == 1))
        {
            SendStatsReport(engine);
            AdvanceMedia(engine, 1.0);
        }
        bool vad = ZaltefenVADDeviceId() != null;
        if (vad != engine.VadPresent)
        {
            engine.VadPresent = vad;
            (vad ? engine.Sender.vadDeviceAdded : engine.Sender.vadDeviceRemoved)?.Invoke(engine.Context);
            engine.Sender.audioDeviceListChanged?.Invoke(engine.Context);
        }
        CheckLostContent(engine);
    }
}
