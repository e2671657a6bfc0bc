/*
 * Keeps one TLS session to the voice server and mixes incoming voices. Start runs a reader thread
 * that connects, checks the certificate, sends a JSON hello with the token and confirms the audio
 * format; it then starts a send thread and feeds received frames to the Mixer. Every message is a
 * 4-byte big-endian length, then a kind byte, then the payload. The audio loop calls Queue and
 * Mixer.Take. Close runs only once, can be called from either thread or from outside, and ends
 * both threads by closing the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Assistant;

namespace IxtaRio {
 // TLS zum eigenen Server. Zertifikatsprüfung: Namensprüfung,
 // Gültigkeitszeitraum und SHA-256-Pin über das gesamte Zertifikat.
 public sealed class VoiceLink {
  /// <summary>
  /// The certificate is accepted only if the lowercase hex of the SHA-256 over its raw bytes equals
  /// Pin.
  /// </summary>
  public const string Host="voice.example", Pin="b9d48cbd09e80e5e060aa067ce1ca7a68c644c8171df425123c052c58d948b3a";
  public const int Port=2594;
  private sealed class Outgoing { public byte[] Data; public long At; }
  /// <summary>
  /// Guards the outgoing queue and the assignment of tcp and ssl, so that Close and the connecting
  /// thread never miss each other.
  /// </summary>
  private readonly object gate=new object();
  private readonly Queue<Outgoing> outgoing=new Queue<Outgoing>();
  private TcpClient tcp; private SslStream ssl;
  /// <summary>
  /// Kept as an int so that Interlocked.Exchange in Close lets only the first caller proceed.
  /// </summary>
  private int closed;
  public bool Closed { get { return Volatile.Read(ref closed)!=0; } }
  public volatile bool Ready;
  public volatile string Status="TLS-Verbindung wird aufgebaut ...";
  public readonly Mixer Mixer=new Mixer();
  public long Sent, Received;

  public void Start(string token) {
   new Thread(()=>ConnectAndRead(token)){IsBackground=true}.Start();
  }

  [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2589:Boolean expressions should not be gratuitous", Justification="X509Chain bleibt im Callback-Vertrag enthalten und wird bewusst nicht durch zusätzliche Statusabhängigkeiten ersetzt.")]
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Security", "CA5359:Deactivate certificate validation", Justification="Absichtlicher Zertifikatspin; All-Trust und Namensprüfung werden hier nicht abgeschafft.")]
  private bool Certificate(object sender,X509Certificate cert,X509Chain chain,SslPolicyErrors errors) {
   if(cert==null || (errors&SslPolicyErrors.RemoteCertificateNameMismatch)!=0) return false;
   using(var c=new X509Certificate2(cert))
   using(var hasher=SHA256.Create()) {
    if(DateTime.UtcNow<c.NotBefore.ToUniversalTime() || DateTime.UtcNow>c.NotAfter.ToUniversalTime()) return false;
    return BitConverter.ToString(hasher.ComputeHash(c.RawData)).Replace("-","").ToLowerInvariant()==Pin;
   }
  }

  private void ConnectAndRead(string token) {
   try {
    Thread.Sleep(600);
    if(Closed) return;
    var client=new TcpClient();
    // Close either finds tcp set and closes it, or this thread finds Closed set and stops; the
    // lock rules out both being missed.
    lock(gate) { if(Closed) { client.Close(); return; } tcp=client; }
    client.NoDelay=true;
    var asy=client.BeginConnect(Host,Port,null,null);
    // The connect attempt waits at most 5 s.
    using(asy.AsyncWaitHandle) { if(!asy.AsyncWaitHandle.WaitOne(5000)) throw new IOException("Port 2594 nicht erreichbar (Zeitlimit)."); client.EndConnect(asy); }
    client.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.KeepAlive,true);
    var tls=new SslStream(client.GetStream(),false,Certificate);
    lock(gate) { if(Closed) { tls.Dispose(); return; } ssl=tls; }
    // The 8 s read limit covers only the handshake; it is lifted later, because frames
    // legitimately stop when nobody speaks.
    tls.ReadTimeout=8000; tls.WriteTimeout=1500;
    // Only TLS 1.2 is offered, and certificate revocation is not checked.
    tls.AuthenticateAsClient(Host,null,SslProtocols.Tls12,false);
    // The hello is sent before SendLoop starts, so ssl is never written from two threads.
    Write(0x48,Encoding.UTF8.GetBytes("{\"version\":1,\"token\":\""+token+"\"}"));
    token=null; // nach dem Senden direkt freigeben
    var reply=Read();
    if(reply[0]==0x45) throw new IOException(ServerError(reply));
    if(reply[0]!=0x48) throw new IOException("Unerwartete Serverantwort.");
    var s=new JavaScriptSerializer();
    var r=s.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(reply,1,reply.Length-1));
    // The agreed format must match WaveDevice exactly: 16-bit little-endian PCM, 16000 Hz, mono,
    // 20 ms frames, which is 640 bytes.
    if(!r.ContainsKey("ok") || !object.Equals(r["ok"],true) ||
     Convert.ToString(r["codec"])!="pcm_s16le" || Convert.ToInt32(r["sample_rate"])!=16000 ||
     Convert.ToInt32(r["channels"])!=1 || Convert.ToInt32(r["frame_ms"])!=20) throw new IOException("Audioformat passt nicht.");
    tls.ReadTimeout=Timeout.Infinite;
    if(Closed) return;
    Status="Verbunden - Umgebungssprachchat (18 Felder)";
    // Ready becomes true only after the format check; Queue discards frames until then.
    Ready=true;
    new Thread(SendLoop){IsBackground=true}.Start();
    while(!Closed) {
     var p=Read();
     if(p[0]==0x45) throw new IOException(ServerError(p));
     // 649 bytes = 1 kind byte + 4 serial bytes + 4 gain bytes + 640 PCM bytes.
     if(p[0]!=0x41 || p.Length!=649) throw new IOException("Ungueltiges Audioframe.");
     uint serial=((uint)p[1]<<24)|((uint)p[2]<<16)|((uint)p[3]<<8)|p[4];
     // The gain bytes are reversed so that BitConverter, on a little-endian host, reads the
     // big-endian float correctly.
     float gain=BitConverter.ToSingle(new byte[]{p[8],p[7],p[6],p[5]},0);
     if(serial==0 || serial>=0x40000000 || float.IsNaN(gain) || gain<0f || gain>1f) throw new IOException("Ungueltige Hoerdaten.");
     var pcm=new byte[640]; Buffer.BlockCopy(p,9,pcm,0,640);
     Mixer.Add(serial,gain,pcm);
     Interlocked.Increment(ref Received);
    }
   } catch(Exception exception) { Close("Verbindung beendet: "+exception.Message); }
   finally { token=null; Close(null); if(ssl!=null) try { ssl.Dispose(); } catch { } }
  }

  /// <summary>
  /// A missing code becomes "unknown", and an unlisted code is shown as sent.
  /// </summary>
  private static string ServerError(byte[] data) {
   var s=new JavaScriptSerializer();
   var r=s.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(data,1,data.Length-1));
   string code=r.ContainsKey("code")?Convert.ToString(r["code"]):"unknown";
   switch(code) {
    case "not_authorized": return "Anmeldung noch nicht freigegeben. Sichtbar werden und neu verbinden.";
    case "session_expired": return "Spielsitzung abgelaufen. Neu verbinden.";
    case "already_connected": return "Diese Spielfigur ist bereits im Sprachchat.";
    case "rate_limit": return "Senderate zu hoch. Bitte Ausgabe melden.";
    case "server_full": return "Sprachdienst ist voll.";
    default: return "Sprachdienst: "+code;
   }
  }

  public void Queue(byte[] pcm) {
   if(!Ready || Closed) return;
   // At most three frames (60 ms) wait; when a fourth arrives, the oldest is dropped.
   lock(gate) { while(outgoing.Count>=3) outgoing.Dequeue(); outgoing.Enqueue(new Outgoing{Data=pcm,At=Engine.Clock.ElapsedMilliseconds}); }
  }

  public void ClearOutgoing() { lock(gate) { outgoing.Clear(); } }

  /// <summary>
  /// Checks every 5 ms. Frames older than 80 ms, or arriving while transmitting is not allowed, are
  /// discarded. After 5 s without any send, an empty message is written. A write failure closes the
  /// link.
  /// </summary>
  private void SendLoop() {
   long lastKeep=Engine.Clock.ElapsedMilliseconds;
   try {
    while(!Closed) {
     Outgoing p=null;
     lock(gate) { if(outgoing.Count>0) p=outgoing.Dequeue(); }
     long now=Engine.Clock.ElapsedMilliseconds;
     if(p!=null && now-p.At<=80 && Engine.CanTransmit) { Write(0x41,p.Data); Interlocked.Increment(ref Sent); lastKeep=now; }
     else if(now-lastKeep>=5000) { Write(0x50,new byte[0]); lastKeep=now; }
     Thread.Sleep(5);
    }
   } catch(Exception ex) { Close("Senden beendet: "+ex.Message); }
  }

  /// <summary>
  /// For a 640-byte payload, n is 641 and the prefix is 00 00 02 81, followed by the kind byte.
  /// </summary>
  private void Write(byte kind,byte[] payload) {
   int n=payload.Length+1;
   var bytes=new byte[n+4];
   bytes[0]=(byte)(n>>24); bytes[1]=(byte)(n>>16); bytes[2]=(byte)(n>>8); bytes[3]=(byte)n; bytes[4]=kind;
   Buffer.BlockCopy(payload,0,bytes,5,payload.Length);
   ssl.Write(bytes,0,bytes.Length);
  }
  private byte[] Exact(int length) {
   var bytes=new byte[length]; int have=0;
   // SslStream.Read may return fewer bytes than asked for, so the loop continues; a return of 0
   // means the server closed the connection.
   while(have<length) { int r=ssl.Read(bytes,have,length-have); if(r==0) throw new IOException("Server hat die Verbindung geschlossen."); have+=r; }
   return bytes;
  }
  private byte[] Read() {
   var header=Exact(4);
   uint n=((uint)header[0]<<24)|((uint)header[1]<<16)|((uint)header[2]<<8)|header[3];
   // Lengths from 1 to 2048 are allowed; an audio frame of 649 fits within them.
   if(n<1 || n>2048) throw new IOException("Ungueltige Paketlaenge.");
   return Exact((int)n);
  }
  /// <summary>
  /// Only the first call does any work and sets the status. Closing the TCP client makes the
  /// reader's blocking Read fail, which ends that thread.
  /// </summary>
  public void Close(string reason) {
   if(Interlocked.Exchange(ref closed,1)!=0) return;
   Ready=false;
   // Nur die aktuelle Session schaltet das Mikrofon ab.
   if(Engine.Link==this) Engine.Armed=false;
   if(reason!=null) Status=reason;
   lock(gate) { outgoing.Clear(); if(tcp!=null) try { tcp.Close(); } catch { } }
   Mixer.Clear();
  }
 }

 /// <summary>
 /// Keeps one queue per sender serial, holding up to 4 frames each. Frames from new senders are
 /// ignored once 64 senders are present.
 /// </summary>
 public sealed class Mixer {
  private readonly object gate=new object();
  private sealed class AudioFrame { public float Gain; public byte[] Pcm; public long At; }
  private readonly Dictionary<uint,Queue<AudioFrame>> streams=new Dictionary<uint,Queue<AudioFrame>>();
  public void Add(uint serial,float gain,byte[] pcm) {
   lock(gate) {
    Queue<AudioFrame> q;
    if(!streams.TryGetValue(serial,out q)) { if(streams.Count>=64) return; q=new Queue<AudioFrame>(); streams.Add(serial,q); }
    while(q.Count>=4) q.Dequeue();
    q.Enqueue(new AudioFrame{Gain=gain,Pcm=pcm,At=Engine.Clock.ElapsedMilliseconds});
   }
  }

  /// <summary>
  /// Drops frames older than 120 ms, takes one frame per sender and sums them scaled by gain ×
  /// volume / 100. For example, a sample of 10000 at gain 0.5 and volume 100 adds 5000. Frames are
  /// still dequeued when muted. Senders whose queue runs empty are removed.
  /// </summary>
  public byte[] Take(int volume,bool mute) {
   var mix=new float[320]; long now=Engine.Clock.ElapsedMilliseconds;
   lock(gate) {
    var empty=new List<uint>();
    foreach(var item in streams) {
     var q=item.Value;
     while(q.Count>0 && now-q.Peek().At>120) q.Dequeue();
     if(q.Count>0) { var p=q.Dequeue();
      if(!mute) for(int i=0;i<320;i++) mix[i]+=(short)(p.Pcm[i*2]|(p.Pcm[i*2+1]<<8))*p.Gain*volume/100f;
     }
     if(q.Count==0) empty.Add(item.Key);
    }
    foreach(var id in empty) streams.Remove(id);
   }
   // Übersteigt der Mix das PCM-Maximum, wird das ganze Feld gleichmäßig
   // herunterskaliert statt hart begrenzt.
   float peak=32760f; foreach(var value in mix) peak=Math.Max(peak,Math.Abs(value));
   float gain=32760f/peak; var pcm=new byte[640];
   for(int i=0;i<320;i++) { short v=(short)(mix[i]*gain); pcm[i*2]=(byte)v; pcm[i*2+1]=(byte)(v>>8); }
   return pcm;
  }
  public void Clear() { lock(gate) { streams.Clear(); } }
 }
}
