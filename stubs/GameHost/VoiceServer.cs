// Stand-in for the voice server: TLS 1.2 on 127.0.0.1 port 2594 with the certificate
// voice.example.pfx. It admits the token that the game server's part granted, and relays every
// audio frame to every connected session, the sender's too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class VoiceServer {
    sealed class Session {
        public int Number;
        public string Token;
        public TcpClient Tcp;
        public SslStream Stream;
        public long Frames;
    }
    static readonly object gate = new object();
    static readonly List<Session> sessions = new List<Session>();
    static string granted;
    static int numbers;
    static X509Certificate2 certificate;

    public static void Start() {
        certificate = new X509Certificate2(Path.Combine(Path.GetDirectoryName(typeof(VoiceServer).Assembly.Location), "voice.example.pfx"), "");
        TcpListener listener = new TcpListener(IPAddress.Loopback, 2594);
        listener.Start();
        Thread accept = new Thread(delegate() {
            while (true) {
                TcpClient tcp = listener.AcceptTcpClient();
                new Thread(delegate() { Serve(tcp); }) { IsBackground = true }.Start();
            }
        });
        accept.IsBackground = true; accept.Start();
    }

    /// <summary>
    /// The game server's grant: this token, and only this one, may open a session.
    /// </summary>
    public static void Grant(string token) {
        lock (gate) granted = token;
    }

    /// <summary>
    /// [EVoice off: the grant is withdrawn and the player's session closed.
    /// </summary>
    public static void End() {
        lock (gate) {
            foreach (Session s in sessions) if (s.Token == granted) s.Tcp.Close();
            granted = null;
        }
    }

    static void Serve(TcpClient tcp) {
        Session session = new Session { Tcp = tcp };
        try {
            SslStream ssl = new SslStream(tcp.GetStream(), false);
            ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            session.Stream = ssl;
            byte[] hello = Read(ssl);
            if (hello[0] != 0x48) return;
            Dictionary<string, object> request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(hello, 1, hello.Length - 1));
            session.Token = request.ContainsKey("token") ? Convert.ToString(request["token"]) : null;
            string refusal = null;
            lock (gate) {
                if (session.Token == null || session.Token != granted) refusal = "not_authorized";
                else if (sessions.Exists(s => s.Token == session.Token)) refusal = "already_connected";
                else { session.Number = ++numbers; sessions.Add(session); }
            }
            if (refusal != null) { Write(session, 0x45, Encoding.UTF8.GetBytes("{\"code\":\"" + refusal + "\"}")); return; }
            Console.WriteLine("Sprachserver: Sitzung " + session.Number + " geoeffnet.");
            Write(session, 0x48, Encoding.UTF8.GetBytes("{\"ok\":true,\"codec\":\"pcm_s16le\",\"sample_rate\":16000,\"channels\":1,\"frame_ms\":20}"));
            while (true) {
                byte[] p = Read(ssl);
                if (p[0] != 0x41 || p.Length != 641) continue;
                // The sender's number as a big-endian serial, gain 1.0 as a big-endian float,
                // then the frame.
                byte[] frame = new byte[648];
                frame[0] = (byte)(session.Number >> 24); frame[1] = (byte)(session.Number >> 16); frame[2] = (byte)(session.Number >> 8); frame[3] = (byte)session.Number;
                byte[] gain = BitConverter.GetBytes(1.0f); Array.Reverse(gain);
                Buffer.BlockCopy(gain, 0, frame, 4, 4);
                Buffer.BlockCopy(p, 1, frame, 8, 640);
                Session[] listeners;
                lock (gate) listeners = sessions.ToArray();
                foreach (Session s in listeners) try { Write(s, 0x41, frame); } catch (Exception) { s.Tcp.Close(); }
                session.Frames++;
            }
        }
        catch (Exception) { }
        finally {
            bool open;
            lock (gate) open = sessions.Remove(session);
            if (open) Console.WriteLine("Sprachserver: Sitzung " + session.Number + " geschlossen, " + session.Frames + " Frames weitergeleitet.");
            tcp.Close();
        }
    }

    /// <summary>
    /// A packet is a 4-byte big-endian length of the type byte plus payload, then the type byte
    /// and the payload.
    /// </summary>
    static byte[] Read(Stream stream) {
        byte[] header = Exact(stream, 4);
        int n = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
        if (n < 1 || n > 2048) throw new IOException("Ungueltige Paketlaenge.");
        return Exact(stream, n);
    }
    static byte[] Exact(Stream stream, int length) {
        byte[] bytes = new byte[length];
        for (int have = 0, r; have < length; have += r) if ((r = stream.Read(bytes, have, length - have)) == 0) throw new EndOfStreamException();
        return bytes;
    }
    static void Write(Session session, byte kind, byte[] payload) {
        int n = payload.Length + 1;
        byte[] bytes = new byte[n + 4];
        bytes[0] = (byte)(n >> 24); bytes[1] = (byte)(n >> 16); bytes[2] = (byte)(n >> 8); bytes[3] = (byte)n; bytes[4] = kind;
        Buffer.BlockCopy(payload, 0, bytes, 5, payload.Length);
        lock (session) session.Stream.Write(bytes, 0, bytes.Length);
    }
}
