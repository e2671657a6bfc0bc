/*
 * Bridges a game client's plugin interface to a voice-chat session. Install reads the host's
 * header, keeps its player-position and send functions, and writes this class's callbacks into it;
 * Init then starts the window and audio threads. Typing exactly "[Voice" is kept from the server
 * and raises ShowRequested, while Connect and Disconnect only post a request that Tick later turns
 * into a "[EVoice" command with a 15 second wait. Receive takes the reply token from a system
 * message and starts a VoiceLink. Cancel and the focus and key callbacks reset the flags behind
 * CanTransmit, and gate serialises creating and closing Link.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using IxtaRio;
namespace Assistant {
    public static class Engine {
        /// <summary>
        /// Every deadline here (pendingUntil, nextCheck) is in milliseconds of this clock, so they
        /// are unaffected by wall-clock changes.
        /// </summary>
        public static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static bool StandaloneMode = false;
        public static IntPtr GameWindow = IntPtr.Zero;
        public static volatile int InputId = -1, OutputId = -1, Volume = 80, MicGain = 100;
        public static int ShowRequested = 0;
        public static volatile VoiceLink Link = null;
        public static volatile bool Closing = false;
        public static volatile string AudioError = "";
        public static volatile string Message = "Bereit. Sichtbar einloggen und verbinden.";
        public static volatile bool Armed = false, Muted = false, Ptt = false, Focused = false, Continuous = false;
        /// <summary>
        /// Sending needs the microphone armed and the client not closing, then either continuous
        /// mode, or push-to-talk held while the game window has focus.
        /// </summary>
        public static bool CanTransmit { get { return Armed && !Closing && (Continuous || (Ptt && Focused)); } }
        public static volatile int Peak = 0;
        public static long ClipUntil = 0;
        /// <summary>
        /// Link is copied to a local first so a concurrent Cancel cannot null it between the check
        /// and the Closed read.
        /// </summary>
        public static bool Busy { get { VoiceLink link = Link; return Interlocked.Read(ref pendingUntil) > 0 || (link != null && !link.Closed); } }
        static CUO_API.OnGetPlayerPosition position;
        static CUO_API.OnPacketSendRecv send;
        /// <summary>
        /// The callbacks are held in static readonly fields because the host keeps only raw
        /// function pointers, so the delegates must stay reachable for the process lifetime.
        /// </summary>
        static readonly CUO_API.OnPacketSendRecv receive = Receive;
        static readonly CUO_API.OnPacketSendRecv outgoing = Outgoing;
        static readonly CUO_API.OnTick tick = Tick;
        static readonly CUO_API.OnInitialize init = Init;
        static readonly CUO_API.OnClientClose close = Close;
        static readonly CUO_API.OnDisconnected disconnect = Disconnected;
        static readonly CUO_API.OnHotkey key = Key;
        static readonly CUO_API.OnFocusLost lost = FocusLost;
        static readonly CUO_API.OnFocusGained gained = FocusGained;
        static readonly object gate = new object();
        /// <summary>
        /// Zero means no token is awaited; otherwise it is the Clock time after which the wait is
        /// abandoned.
        /// </summary>
        static long pendingUntil;
        /// <summary>
        /// Handed from callers to Tick: 1 asks to connect, 2 asks to disconnect, 0 means nothing
        /// pending.
        /// </summary>
        static int request;
        static int started;
        static bool inWorld;
        static long nextCheck;
        /// <summary>
        /// Writes the callback pointers back into the header so the host can call them after this
        /// returns.
        /// </summary>
        public static void Install(IntPtr header) {
            if (IntPtr.Size != 8) throw new InvalidOperationException("64-Bit-Client erforderlich.");
            CUO_API.PluginHeader h = (CUO_API.PluginHeader)Marshal.PtrToStructure(header, typeof(CUO_API.PluginHeader));
            GameWindow = h.HWND;
            position = (CUO_API.OnGetPlayerPosition)Marshal.GetDelegateForFunctionPointer(h.GetPlayerPosition, typeof(CUO_API.OnGetPlayerPosition));
            send = (CUO_API.OnPacketSendRecv)Marshal.GetDelegateForFunctionPointer(h.Send, typeof(CUO_API.OnPacketSendRecv));
            Bind(header, "OnRecv", receive);
            Bind(header, "OnSend", outgoing);
            Bind(header, "Tick", tick);
            Bind(header, "OnInitialize", init);
            Bind(header, "OnClientClosing", close);
            Bind(header, "OnDisconnected", disconnect);
            Bind(header, "OnHotkeyPressed", key);
            Bind(header, "OnFocusLost", lost);
            Bind(header, "OnFocusGained", gained);
        }
        static void Bind(IntPtr ptr, string field, Delegate callback) {
            // Finds the field's byte offset in the marshalled PluginHeader layout and overwrites
            // that slot with a native pointer to the delegate.
            Marshal.WriteIntPtr(ptr, Marshal.OffsetOf(typeof(CUO_API.PluginHeader), field).ToInt32(), Marshal.GetFunctionPointerForDelegate(callback));
        }
        static void Init() {
            // The exchange lets only the first call start the threads; later calls return at once.
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            Focused = true;
            Thread ui = new Thread(delegate() { VoiceWindow.Run(); });
            ui.IsBackground = true; ui.SetApartmentState(ApartmentState.STA); ui.Start();
            Thread a = new Thread(AudioLoop.Run); a.IsBackground = true; a.Start();
        }
        /// <summary>
        /// Ignored while a token is awaited or a link is open, so repeated clicks cannot stack
        /// requests.
        /// </summary>
        public static void Connect() { if (!Busy) { Armed = false; Ptt = false; Interlocked.Exchange(ref request, 1); } }
        public static void Disconnect() { Cancel("Sprachchat getrennt."); Interlocked.Exchange(ref request, 2); }
        /// <summary>
        /// Resets request to 0 so a connect queued before the drop is not sent after it.
        /// </summary>
        static void Disconnected() { Cancel("Spielverbindung getrennt. Nach Login neu verbinden."); Interlocked.Exchange(ref request, 0); }
        static void Close() { Closing = true; Cancel("Client beendet."); }
        /// <summary>
        /// Ptt and Armed are cleared before taking the lock so capture stops even while gate is
        /// held elsewhere.
        /// </summary>
        static void Cancel(string reason) {
            Ptt = false; Armed = false;
            lock (gate) {
                Interlocked.Exchange(ref pendingUntil, 0);
                if (Link != null) Link.Close(reason);
                Link = null;
                Message = reason;
            }
        }
        /// <summary>
        /// Releasing focus also ends push-to-talk and drops queued outgoing audio, so nothing is
        /// sent for a key released in another window.
        /// </summary>
        static void FocusLost() { Focused = false; Ptt = false; VoiceLink link = Link; if (link != null) link.ClearOutgoing(); }
        static void FocusGained() { Focused = true; Ptt = false; }
        public static void SetMode(bool continuous) {
            Armed = false; Ptt = false; Continuous = continuous;
            VoiceLink link = Link; if (link != null) link.ClearOutgoing();
        }
        public static volatile int TalkKey = 0x400000E0;
        public static void SelectTalkKey(int code) { TalkKey = code; Ptt = false; VoiceLink link = Link; if (link != null) link.ClearOutgoing(); }
        /// <summary>
        /// Returning true always lets the hotkey continue to the client; only the talk key changes
        /// state, and a press counts only with focus.
        /// </summary>
        static bool Key(int code, int mod, bool down) {
            if (code == TalkKey) {
                bool pressed = down && Focused;
                Ptt = pressed;
                VoiceLink link = Link; if (!Ptt && link != null) link.ClearOutgoing();
            }
            return true;
        }
        /// <summary>
        /// Recognises outgoing speech packets whose text is exactly "[Voice", case-insensitive
        /// after trimming nulls and spaces; any malformed frame yields false.
        /// </summary>
        public static bool IsVoiceCommand(byte[] packet, int length) {
            if (packet == null || length > packet.Length || length < 4) return false;
            // Bytes 1 and 2 hold the big-endian packet length and must match length, so a
            // truncated buffer is rejected.
            if (((packet[1] << 8) | packet[2]) != length) return false;
            string text;
            if (packet[0] == 0x03 && length >= 9) {
                text = Encoding.ASCII.GetString(packet, 8, length - 8);
            }
            else if (packet[0] == 0xAD && length >= 14) {
                // Either of the top two flag bits in byte 3 selects the keyword-prefixed UTF-8
                // form; otherwise the text is big-endian UTF-16 from offset 12.
                if ((packet[3] & 0xC0) != 0) {
                    int count = (packet[12] << 4) | (packet[13] >> 4);
                    if (count > 50) return false;
                    // The 12-bit count and each keyword take 12 bits, rounded up to bytes. Count
                    // 1: (2*12+7)/8 = 3, so the text starts at 15; count 0 gives 14.
                    int pos = 12 + (((count + 1) * 12) + 7) / 8;
                    if (pos >= length) return false;
                    text = Encoding.UTF8.GetString(packet, pos, length - pos);
                }
                else {
                    // UTF-16 text must be an even number of bytes.
                    if (((length - 12) & 1) != 0) return false;
                    text = Encoding.BigEndianUnicode.GetString(packet, 12, length - 12);
                }
            }
            else return false;
            text = text.TrimEnd('\0').Trim();
            return string.Equals(text, "[Voice", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returning false keeps the packet from the server; a match only raises ShowRequested, and
        /// any exception lets the packet pass.
        /// </summary>
        static bool Outgoing(ref byte[] packet, ref int length) {
            try { if (IsVoiceCommand(packet, length)) { Interlocked.Exchange(ref ShowRequested, 1); return false; } }
            catch { }
            return true;
        }
        /// <summary>
        /// The position is polled at most every 200 ms; a move from present to absent means the
        /// character left the world and cancels the session.
        /// </summary>
        static void Tick() {
            try {
                if (Clock.ElapsedMilliseconds >= nextCheck) {
                    nextCheck = Clock.ElapsedMilliseconds + 200;
                    int x, y, z; bool present = position(out x, out y, out z);
                    if (inWorld && !present) Cancel("Spielfigur abgemeldet. Bitte nach Login neu verbinden.");
                    inWorld = present;
                }
                // Taking and clearing request in one exchange handles each posted action once.
                int action = Interlocked.Exchange(ref request, 0);
                if (action == 2 && inWorld) SendCommand("[EVoice off");
                if (action == 1) {
                    if (!inWorld) {
                        Message = "Bitte zuerst mit einer Spielfigur einloggen.";
                        return;
                    }
                    lock (gate) {
                        // A previous link is closed before the new wait starts so only one session
                        // exists.
                        if (Link != null) Link.Close(null);
                        Link = null;
                        Message = "Warte auf ServUO-Freigabe ...";
                        Interlocked.Exchange(ref pendingUntil, Clock.ElapsedMilliseconds + 15000);
                    }
                    SendCommand("[EVoice");
                }
                long deadline = Interlocked.Read(ref pendingUntil);
                // After 15 seconds with no token reply the wait is cancelled, which makes Busy
                // false again.
                if (deadline != 0 && Clock.ElapsedMilliseconds > deadline) Cancel("Keine Voice-Freigabe. Spielmeldungen pruefen; versteckte Teammitglieder zuerst sichtbar machen.");
            }
            catch (Exception ex) { Cancel("Client-Anbindung: " + ex.Message); }
        }
        /// <summary>
        /// Builds a speech packet: header fixed bytes, the big-endian total length in bytes 1 and
        /// 2, ASCII text from offset 8, and a zero final byte left by the extra array slot.
        /// </summary>
        public static byte[] CommandPacket(string command) {
            byte[] text = Encoding.ASCII.GetBytes(command);
            byte[] p = new byte[9 + text.Length];
            p[0] = 0x03; p[1] = (byte)(p.Length >> 8); p[2] = (byte)p.Length;
            p[4] = 3; p[5] = 0xB2; p[7] = 3;
            Buffer.BlockCopy(text, 0, p, 8, text.Length);
            return p;
        }
        static void SendCommand(string text) {
            byte[] p = CommandPacket(text);
            int l = p.Length;
            // A refusal from the host send function throws, which Tick's handler turns into
            // Cancel.
            if (!send(ref p, ref l)) throw new InvalidOperationException("Spielbefehl konnte nicht gesendet werden.");
        }
        /// <summary>
        /// Returns true for any system message from sender "System" starting with "EVVOICE1:", so
        /// Receive swallows it even when the token is malformed; token is set only for exactly 64
        /// lowercase hex characters.
        /// </summary>
        public static bool TryToken(byte[] packet, int length, out string token) {
            token = null;
            if (packet == null || length < 44 || length > packet.Length || packet[0] != 0x1C) return false;
            // Bytes 3 to 6 must all be 0xFF, so speech that names a real object is not taken as a
            // token.
            if (packet[3] != 0xFF || packet[4] != 0xFF || packet[5] != 0xFF || packet[6] != 0xFF) return false;
            string sender = Encoding.ASCII.GetString(packet, 14, 30).TrimEnd('\0');
            if (sender != "System") return false;
            string s = Encoding.ASCII.GetString(packet, 44, length - 44).TrimEnd('\0');
            if (!s.StartsWith("EVVOICE1:", StringComparison.Ordinal)) return false;
            string t = s.Substring(9);
            if (t.Length == 64) { bool hex = true; foreach (char c in t) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) hex = false; if (hex) token = t; }
            return true;
        }
        /// <summary>
        /// Packets that are not token messages return true and reach the client; token messages,
        /// and any packet whose parsing throws, are withheld.
        /// </summary>
        static bool Receive(ref byte[] packet, ref int length) {
            try {
                string credential;
                if (!TryToken(packet, length, out credential)) return true;
                lock (gate) {
                    // Clearing pendingUntil here means a repeated reply cannot open a second link,
                    // and a reply after the deadline is dropped.
                    long deadline = Interlocked.Exchange(ref pendingUntil, 0);
                    if (credential != null && deadline > Clock.ElapsedMilliseconds && !Closing) (Link = new VoiceLink()).Start(credential);
                }
                return false;
            }
            catch { return false; }
        }
    }
}
