// Stand-in for the game client that loads the plug-in, and for the game server that answers it.
// It loads IxtaRio.exe as the client does, hands it a plug-in header, runs its callbacks on the
// client thread and carries its packets; typed lines on stdin are the player. The game server's
// part grants [EVoice with a fresh token for the voice server (VoiceServer.cs), started with it,
// and ends the session on [EVoice off.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class GameHost {
    public static readonly IntPtr Window = new IntPtr(0x10010);
    /// <summary>
    /// The client's own callbacks are held in static fields, because the plug-in keeps only
    /// their function pointers.
    /// </summary>
    static readonly CUO_API.OnGetPlayerPosition position = Position;
    static readonly CUO_API.OnPacketSendRecv send = Send;
    static volatile bool loggedIn = true;
    static readonly ConcurrentQueue<byte[]> toClient = new ConcurrentQueue<byte[]>();
    public readonly CUO_API.OnPacketSendRecv OnRecv, OnSend;
    public readonly CUO_API.OnTick Tick;
    public readonly CUO_API.OnInitialize OnInitialize;
    public readonly CUO_API.OnClientClose OnClientClosing;
    public readonly CUO_API.OnDisconnected OnDisconnected;
    public readonly CUO_API.OnHotkey OnHotkeyPressed;
    public readonly CUO_API.OnFocusLost OnFocusLost;
    public readonly CUO_API.OnFocusGained OnFocusGained;

    public GameHost(string plugin) {
        MethodInfo install = Assembly.LoadFrom(plugin).GetType("Assistant.Engine", true).GetMethod("Install", new[] { typeof(IntPtr) });
        IntPtr header = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CUO_API.PluginHeader)));
        Marshal.StructureToPtr(new CUO_API.PluginHeader { HWND = Window, GetPlayerPosition = Marshal.GetFunctionPointerForDelegate(position), Send = Marshal.GetFunctionPointerForDelegate(send) }, header, false);
        install.Invoke(null, new object[] { header });
        CUO_API.PluginHeader h = (CUO_API.PluginHeader)Marshal.PtrToStructure(header, typeof(CUO_API.PluginHeader));
        OnRecv = Callback<CUO_API.OnPacketSendRecv>(h.OnRecv);
        OnSend = Callback<CUO_API.OnPacketSendRecv>(h.OnSend);
        Tick = Callback<CUO_API.OnTick>(h.Tick);
        OnInitialize = Callback<CUO_API.OnInitialize>(h.OnInitialize);
        OnClientClosing = Callback<CUO_API.OnClientClose>(h.OnClientClosing);
        OnDisconnected = Callback<CUO_API.OnDisconnected>(h.OnDisconnected);
        OnHotkeyPressed = Callback<CUO_API.OnHotkey>(h.OnHotkeyPressed);
        OnFocusLost = Callback<CUO_API.OnFocusLost>(h.OnFocusLost);
        OnFocusGained = Callback<CUO_API.OnFocusGained>(h.OnFocusGained);
        Console.WriteLine("Plug-in geladen, Spielfenster 0x" + Window.ToString("x"));
    }
    static T Callback<T>(IntPtr pointer) where T : class {
        return pointer == IntPtr.Zero ? null : (T)(object)Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
    }

    static void Main(string[] args) {
        VoiceServer.Start();
        GameHost host = new GameHost(args[0]);
        host.OnInitialize();
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        Thread reader = new Thread(delegate() { string line; while ((line = Console.ReadLine()) != null) typed.Enqueue(line); typed.Enqueue("/quit"); });
        reader.IsBackground = true; reader.Start();
        // The main thread is the client thread: typed lines, server packets and Tick all run here.
        while (true) {
            string line;
            while (typed.TryDequeue(out line)) if (!host.Type(line)) return;
            host.Step();
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// One pass of the client loop: queued server packets go through OnRecv, then Tick runs.
    /// </summary>
    public void Step() {
        byte[] p;
        while (toClient.TryDequeue(out p)) {
            int length = p.Length;
            if (OnRecv(ref p, ref length)) Console.WriteLine("Spielnachricht: " + Encoding.ASCII.GetString(p, 44, length - 44).TrimEnd('\0'));
        }
        Tick();
    }

    static readonly string[] keys = { "lctrl", "rctrl", "f8", "f9" };
    static readonly int[] codes = { 1073742048, 1073742052, 1073741889, 1073741890 };

    /// <summary>
    /// Handles one typed line; false means the client is closing.
    /// </summary>
    public bool Type(string line) {
        line = line.Trim();
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string command = words.Length > 0 ? words[0] : "";
        if (command == "/quit") {
            OnClientClosing();
            // The plug-in's window and audio threads notice the close within 100 ms; ending the
            // process before that would abort them where they run.
            Thread.Sleep(500);
            Console.WriteLine("Client beendet.");
            return false;
        }
        else if (command == "/login" || command == "/logout") { loggedIn = command == "/login"; Console.WriteLine(loggedIn ? "Spielfigur eingeloggt." : "Spielfigur ausgeloggt."); }
        else if (command == "/blur") OnFocusLost();
        else if (command == "/focus") OnFocusGained();
        else if (command == "/disconnect") OnDisconnected();
        else if (command == "/key" && words.Length == 3 && Array.IndexOf(keys, words[1]) >= 0 && (words[2] == "down" || words[2] == "up")) OnHotkeyPressed(codes[Array.IndexOf(keys, words[1])], 0, words[2] == "down");
        else if (line.Length > 0) {
            byte[] p = Speech(line);
            int length = p.Length;
            if (OnSend(ref p, ref length)) { Console.WriteLine("An den Server: " + line); Server(p, length); }
            else Console.WriteLine("Vom Plug-in zurueckgehalten: " + line);
        }
        return true;
    }

    /// <summary>
    /// A 0x03 speech packet: big-endian length at bytes 1-2, type, hue and font, then the
    /// zero-terminated ASCII text from byte 8.
    /// </summary>
    static byte[] Speech(string text) {
        byte[] p = new byte[9 + text.Length];
        p[0] = 0x03; p[1] = (byte)(p.Length >> 8); p[2] = (byte)p.Length;
        p[4] = 0x03; p[5] = 0xB2; p[7] = 3;
        Encoding.ASCII.GetBytes(text, 0, text.Length, p, 8);
        return p;
    }

    static bool Position(out int x, out int y, out int z) {
        x = 1500; y = 1600; z = 0;
        return loggedIn;
    }

    /// <summary>
    /// The plug-in's own packets go straight to the game server.
    /// </summary>
    static bool Send(ref byte[] packet, ref int length) {
        Server(packet, length);
        return true;
    }

    /// <summary>
    /// The game server's part: it reads the speech text and answers [EVoice and [EVoice off.
    /// </summary>
    static void Server(byte[] packet, int length) {
        if (packet[0] != 0x03 || length < 9) return;
        string text = Encoding.ASCII.GetString(packet, 8, length - 8).TrimEnd('\0').Trim();
        if (text == "[EVoice" && loggedIn) {
            byte[] secret = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            string token = BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant();
            VoiceServer.Grant(token);
            Console.WriteLine("Server: Sprachfreigabe erteilt, Token " + token);
            toClient.Enqueue(SystemMessage("EVVOICE1:" + token));
        }
        else if (text == "[EVoice off") {
            VoiceServer.End();
            Console.WriteLine("Server: Sprachsitzung beendet.");
        }
        else Console.WriteLine("Server hoert: " + text);
    }

    /// <summary>
    /// A 0x1C system message: serial 0xFFFFFFFF at bytes 3-6, the name "System" at byte 14 and
    /// the zero-terminated text from byte 44.
    /// </summary>
    static byte[] SystemMessage(string text) {
        byte[] p = new byte[45 + text.Length];
        p[0] = 0x1C; p[1] = (byte)(p.Length >> 8); p[2] = (byte)p.Length;
        for (int i = 3; i < 7; i++) p[i] = 0xFF;
        Encoding.ASCII.GetBytes("System", 0, 6, p, 14);
        Encoding.ASCII.GetBytes(text, 0, text.Length, p, 44);
        return p;
    }
}
