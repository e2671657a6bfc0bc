/*
 * Captures and plays 16 kHz mono 16-bit PCM through the Windows waveform API, in 640-byte frames
 * of 20 ms each, and runs the one loop that moves those frames between the sound devices and the
 * current voice link. WinMM holds the native signatures and turns every nonzero result into an
 * exception. WaveDevice opens one device and owns four native buffers, which it recycles by
 * polling their done flag rather than through a callback. Run reads Engine state every few
 * milliseconds, reopens devices when the link or the chosen device changes, sends gain-adjusted
 * microphone frames to the link and plays one mixed frame every 20 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using Assistant;

namespace IxtaRio {
 // Windows-Waveform-API (WinMM).
 [SuppressMessage("Major Code Smell", "S4200:Native methods should be wrapped", Justification="Natives WinMM benötigt kein .NET 5+; das managed Paket unterstützt hier kein C#. Die Signaturen bleiben isoliert in dieser Klasse.")]
 internal static class WinMM {
  /// <summary>
  /// Mirrors the native WAVEFORMATEX layout. With Pack=2 the seven fields take 2+2+4+4+2+2+2 = 18
  /// bytes, with no padding after Extra that would make the struct 20 bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=2)] internal struct Format {
   public ushort Tag, Channels; public uint SamplesPerSec, BytesPerSec; public ushort Align, Bits, Extra;
  }
  /// <summary>
  /// Mirrors the native wave header with default sequential layout; its marshalled size is the size
  /// argument that every prepare, add, write and unprepare call receives.
  /// </summary>
  internal struct Header {
   public IntPtr Data; public uint Length, Recorded; public UIntPtr User; public uint Flags, Loops;
   public IntPtr Next; public UIntPtr Reserved;
  }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] internal struct InCaps {
   public ushort Mid, Pid; public uint Version;
   [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string Name;
   public uint Formats; public ushort Channels, Reserved;
  }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] internal struct OutCaps {
   public ushort Mid, Pid; public uint Version;
   [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string Name;
   public uint Formats; public ushort Channels, Reserved; public uint Support;
  }
  [DllImport("winmm.dll")] internal static extern uint waveInGetNumDevs();
  [DllImport("winmm.dll")] internal static extern uint waveOutGetNumDevs();
  [DllImport("winmm.dll", CharSet=CharSet.Unicode)] internal static extern uint waveInGetDevCapsW(UIntPtr id, out InCaps caps, uint size);
  [DllImport("winmm.dll", CharSet=CharSet.Unicode)] internal static extern uint waveOutGetDevCapsW(UIntPtr id, out OutCaps caps, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveInOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
  [DllImport("winmm.dll")] internal static extern uint waveOutOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
  [DllImport("winmm.dll")] internal static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
  [DllImport("winmm.dll")] internal static extern uint waveInStart(IntPtr handle);
  [DllImport("winmm.dll")] internal static extern uint waveInReset(IntPtr handle);
  [DllImport("winmm.dll")] internal static extern uint waveOutReset(IntPtr handle);
  [DllImport("winmm.dll")] internal static extern uint waveInClose(IntPtr handle);
  [DllImport("winmm.dll")] internal static extern uint waveOutClose(IntPtr handle);
  /// <summary>
  /// Every wrapped call reports success as 0; any other code becomes an exception that carries the
  /// operation text and the raw number, for example "Mikrofon oeffnen (Windows-Audiofehler 5)".
  /// </summary>
  internal static void Check(uint result, string operation) {
   if (result!=0) throw new InvalidOperationException(operation+" (Windows-Audiofehler "+result+")");
  }
 }

 // Kleines, eigenständiges Wellenformgerät für 16-kHz-Mono-PCM. Jeder der
 // vier Puffer entspricht 20 ms.
 [SuppressMessage("Major Code Smell", "S4200:Native methods should be wrapped", Justification="Vorhandene P/Invoke-Methoden bedienen bewusst verwalteten Speicher; managed Win32+C# ist hier nicht unterstützt.")]
 internal sealed class WaveDevice:IDisposable {
  /// <summary>
  /// Chosen once in the constructor; it selects the waveIn or waveOut variant of every native call
  /// this instance makes.
  /// </summary>
  private readonly bool input;
  private IntPtr handle;
  private readonly List<Buffer> buffers=new List<Buffer>();
  private readonly uint size=(uint)Marshal.SizeOf(typeof(WinMM.Header));
  /// <summary>
  /// Prepared records that the header must be unprepared before its memory is freed; Used marks an
  /// output buffer as written at least once, so that Play can take a never-written buffer without
  /// reading its done flag.
  /// </summary>
  private sealed class Buffer { public IntPtr Data,Header; public bool Prepared,Used; }
  internal WaveDevice(bool capture,int id) {
   input=capture;
   // 16000 samples per second × 1 channel × 2 bytes gives 32000 bytes per second. A 20 ms buffer
   // holds 320 samples, which is the 640 bytes allocated below.
   var f=new WinMM.Format { Tag=1, Channels=1, SamplesPerSec=16000, BytesPerSec=32000,
    Align=2, Bits=16, Extra=0 };
   try {
    // No callback is registered, so finished buffers are found only by polling the header flags in
    // Capture and Play.
    WinMM.Check((input?WinMM.waveInOpen(out handle,(uint)id,ref f,IntPtr.Zero,IntPtr.Zero,0)
     :WinMM.waveOutOpen(out handle,(uint)id,ref f,IntPtr.Zero,IntPtr.Zero,0)),
     input?"Mikrofon oeffnen":"Wiedergabe oeffnen");
    // Four 20 ms buffers allow at most 80 ms of audio to be queued at the driver.
    for(int i=0;i<4;i++) {
     var b=new Buffer(); buffers.Add(b);
     b.Data=Marshal.AllocHGlobal(640); b.Header=Marshal.AllocHGlobal((int)size);
     // Only the data pointer and length are set; the flags and recorded count start at zero, so
     // the first scan does not see the buffer as done.
     Marshal.StructureToPtr(new WinMM.Header { Data=b.Data, Length=640 },b.Header,false);
     WinMM.Check((input?WinMM.waveInPrepareHeader(handle,b.Header,size)
      :WinMM.waveOutPrepareHeader(handle,b.Header,size)),"Audiopuffer vorbereiten");
     b.Prepared=true;
     // Capture buffers are queued before recording starts, so the device has somewhere to write as
     // soon as it runs.
     if(input) WinMM.Check(WinMM.waveInAddBuffer(handle,b.Header,size),"Mikrofonpuffer bereitstellen");
    }
    if(input) WinMM.Check(WinMM.waveInStart(handle),"Mikrofon starten");
   } catch { Dispose(); throw; }
  }
  /// <summary>
  /// Scans all four buffers once per call. Each buffer marked done is passed to the receiver only
  /// when it is completely filled (640 bytes) and is then requeued, so a partly filled buffer is
  /// dropped. The receiver runs on the caller's thread, and an exception from it stops the scan
  /// before that buffer is requeued.
  /// </summary>
  internal void Capture(Action<byte[]> receiver) {
   foreach(var b in buffers) {
    var h=(WinMM.Header)Marshal.PtrToStructure(b.Header,typeof(WinMM.Header));
    const uint done=1; // WHDR_DONE
    if((h.Flags&done)!=0) {
     if(h.Recorded==640) { var pcm=new byte[640]; Marshal.Copy(b.Data,pcm,0,640); receiver(pcm); }
     // The done flag is cleared in the header copy and written back before the buffer is requeued;
     // otherwise the next scan would report the same buffer again.
     h.Recorded=0; h.Flags&=~done;
     Marshal.StructureToPtr(h,b.Header,false);
     WinMM.Check(WinMM.waveInAddBuffer(handle,b.Header,size),"Mikrofonpuffer erneuern");
    }
   }
  }
  /// <summary>
  /// Writes the frame into the first buffer that was never used or that has finished playing, then
  /// stops. If all four are still playing, the frame is dropped. The caller must supply at least
  /// 640 bytes.
  /// </summary>
  internal void Play(byte[] pcm) {
   foreach(var b in buffers) {
    var h=(WinMM.Header)Marshal.PtrToStructure(b.Header,typeof(WinMM.Header));
    if(!b.Used || (h.Flags&1)!=0) {
     Marshal.Copy(pcm,0,b.Data,640);
     WinMM.Check(WinMM.waveOutWrite(handle,b.Header,size),"Audio wiedergeben");
     b.Used=true; break;
    }
   }
  }
  /// <summary>
  /// Reset comes first so the driver returns the queued buffers. Each unprepare is then tried up to
  /// 25 times, 10 ms apart (250 ms at most). A buffer that is never released stays allocated,
  /// because the driver may still hold it. Because the list is cleared and the handle set to zero,
  /// a second call does nothing.
  /// </summary>
  public void Dispose() {
   if(handle!=IntPtr.Zero) { if(input) WinMM.waveInReset(handle); else WinMM.waveOutReset(handle); }
   foreach(var b in buffers) {
    // A buffer whose prepare step never succeeded can be freed without an unprepare call.
    bool releasable=!b.Prepared;
    if(b.Prepared && handle!=IntPtr.Zero) {
     // Die Aufhebung wird kurz wiederholt; der Speicher wird nur nach
     // bestätigter Freigabe gelöst.
     for(int a=0;a<25;a++) {
      if((input?WinMM.waveInUnprepareHeader(handle,b.Header,size)
       :WinMM.waveOutUnprepareHeader(handle,b.Header,size))==0) { releasable=true; break; }
      Thread.Sleep(10);
     }
    }
    if(!releasable) continue;
    if(b.Header!=IntPtr.Zero) Marshal.FreeHGlobal(b.Header);
    if(b.Data!=IntPtr.Zero) Marshal.FreeHGlobal(b.Data);
   }
   buffers.Clear();
   if(handle!=IntPtr.Zero) { if(input) WinMM.waveInClose(handle); else WinMM.waveOutClose(handle); handle=IntPtr.Zero; }
  }
 }

 /// <summary>
 /// Applies the microphone gain in place and returns the frame peak as a percentage of full scale.
 /// </summary>
 internal static class MicrophoneLevel {
  // Verstärkt Int16-Mikrofondaten um einen Prozentwert (0 bis 400). 200 %
  // bedeutet doppelte Lautstärke; Überläufe werden hart begrenzt.
  internal static int Apply(byte[] pcm,int percent,out bool clipped) {
   // Out-of-range settings are clamped, so -50 acts as 0 (silence) and 900 acts as 400.
   percent=Math.Max(0,Math.Min(400,percent));
   clipped=false; int peak=0;
   // Samples are little-endian 16-bit pairs, so the frame length is expected to be even.
   for(int i=0;i<pcm.Length;i+=2) {
    short original=(short)(pcm[i]|(pcm[i+1]<<8));
    int boosted=original*percent/100;
    // A sample of 20000 at 200 % gives 40000, which is above 32767, so clipped is set and 32767 is
    // stored. A sample at 32760 or more in magnitude also counts as clipped even at 100 %, because
    // the input was already at full scale.
    if(Math.Abs((int)original)>=32760 || boosted>32767 || boosted<-32768) clipped=true;
    short value=(short)Math.Max(-32768,Math.Min(32767,boosted));
    pcm[i]=(byte)value; pcm[i+1]=(byte)(value>>8); peak=Math.Max(peak,Math.Abs((int)value));
   }
   // A peak of 16384 returns 50; a clipped peak of 32767 returns 99.
   return peak*100/32768;
  }
 }

 internal static class AudioLoop {
  // Einziger Audio-Thread: Capture, Mix und Playback arbeiten so mit
  // denselben 20-ms-Feldern.
  [SuppressMessage("Major Code Smell", "S4200:Native methods should be wrapped", Justification="Der Audio-Thread nutzt die in WinMM gekapselten Waveform-Aufrufe und verwaltete Puffer gemeinsam; managed Win32+C# ist hier nicht unterstützt.")]
  internal static void Run() {
   // active remembers the link the devices belong to. Each failed flag stops a device from being
   // reopened every 3 ms until the link or the device choice changes, or until the input is
   // disarmed.
   VoiceLink active=null; WaveDevice input=null, output=null;
   // int.MinValue cannot match a real Engine selection, so the first pass adopts the chosen device
   // numbers.
   int outputId=int.MinValue, inputId=int.MinValue; bool outputFailed=false, inputFailed=false;
   long nextPlayback=0;
   try {
    while(!Engine.Closing) {
     var link=Engine.Link;
     // On a new link both devices are closed and the failure state and error text are reset, so
     // the new session retries both devices.
     if(link!=active) { if(input!=null) input.Dispose(); if(output!=null) output.Dispose();
      output=null; input=null; active=link; outputFailed=inputFailed=false; Engine.Peak=0; Engine.AudioError=""; }
     // Without a usable link no device stays open, and the loop idles at 20 ms steps.
     if(link==null || !link.Ready || link.Closed) {
      if(input!=null) { input.Dispose(); input=null; }
      if(output!=null) { output.Dispose(); output=null; } Engine.Peak=0;
      Thread.Sleep(20); continue;
     }
     // Wellenformgeräte werden über ihre Ordinalnummer geöffnet; ein Wechsel
     // der Auswahl öffnet das Gerät neu.
     if(outputId!=Engine.OutputId) { if(output!=null) output.Dispose(); output=null; outputFailed=false; outputId=Engine.OutputId; }
     if(inputId!=Engine.InputId) { if(input!=null) input.Dispose(); input=null; inputFailed=false; inputId=Engine.InputId; }
     // A successful open clears the error text only when the other device has not failed, so that
     // device's message stays visible.
     if(output==null && !outputFailed) {
      try { output=new WaveDevice(false,outputId); if(!inputFailed) Engine.AudioError=""; } catch(Exception ex) { outputFailed=true; Engine.AudioError=ex.Message; }
     }
     // Disarming closes the microphone, clears its failure so that arming again retries it, and
     // drops frames still waiting to be sent.
     if(!Engine.Armed) { if(input!=null) { input.Dispose(); input=null; } inputFailed=false; Engine.Peak=0; link.ClearOutgoing(); }
     else if(input==null && !inputFailed) {
      try { input=new WaveDevice(true,inputId); if(!outputFailed) Engine.AudioError=""; } catch(Exception ex) { inputFailed=true; Engine.AudioError=ex.Message; }
     }
     if(input!=null) try {
      // Runs for each complete captured frame. The gain is applied in place, the level is
      // published, the clip indicator is extended to one second from now, and the frame is queued
      // only while transmitting is allowed.
      input.Capture(pcm => {
       bool clip; Engine.Peak=MicrophoneLevel.Apply(pcm,Engine.MicGain,out clip);
       if(clip) Interlocked.Exchange(ref Engine.ClipUntil,Engine.Clock.ElapsedMilliseconds+1000);
       if(Engine.CanTransmit) link.Queue(pcm);
      });
     } catch(Exception ex) { input.Dispose(); input=null; inputFailed=true; Engine.AudioError=ex.Message; }
     var now=Engine.Clock.ElapsedMilliseconds;
     if(now>=nextPlayback) {
      // This keeps a 20 ms grid. With nextPlayback at 1000 and now at 1003 the next slot is 1020.
      // When now is 1100, which is more than 40 ms late, the next slot becomes 1120 instead of
      // several quick catch-up frames.
      nextPlayback=(now-nextPlayback>40)?now+20:nextPlayback+20;
      // The mix is taken even when no output device is open, so received frames are still consumed
      // and do not go stale.
      var mix=link.Mixer.Take(Engine.Volume,Engine.Muted);
      if(output!=null) try { output.Play(mix); } catch(Exception ex) { output.Dispose(); output=null; outputFailed=true; Engine.AudioError=ex.Message; }
     }
     // Three milliseconds keeps polling far finer than the 20 ms frame, for both capture and
     // playback timing.
     Thread.Sleep(3);
    }
   } catch(Exception ex) { Engine.AudioError="Audio-Thread: "+ex.Message; }
   finally { if(input!=null) input.Dispose(); if(output!=null) output.Dispose(); }
  }
 }
}
