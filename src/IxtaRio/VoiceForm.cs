/*
 * A panel window that shows without taking focus unless standalone mode is on, can be pinned above
 * other windows, hands focus back to the game window and asks DWM for a dark frame. GoldMeter
 * draws a level bar.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Assistant;

namespace IxtaRio {
 // Sichtfenster ohne Aktivierung beim Anzeigen, damit der Spielfokus
 // erhalten bleibt.
 internal sealed class VoiceForm:Form {
  [DllImport("user32.dll")] private static extern bool SetWindowPos(
   IntPtr window,IntPtr after,int x,int y,int cx,int cy,uint flags);
  [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(
   IntPtr window,int attribute,ref int value,int size);
  protected override bool ShowWithoutActivation {
   get { return !Engine.StandaloneMode; }
  }
  internal void Pin(bool pin) {
   // Does nothing until the handle exists, which is why ShowPanel calls it after Show.
   if(IsHandleCreated) SetWindowPos(Handle,new IntPtr(pin?-1:-2),0,0,0,0,0x13);
  }
  internal void ShowPanel(bool pinned) {
   if(WindowState==FormWindowState.Minimized) WindowState=FormWindowState.Normal;
   Show(); Pin(pinned);
  }
  internal void FocusGame() {
   if(Engine.GameWindow!=IntPtr.Zero) SetForegroundWindow(Engine.GameWindow);
  }
  protected override void OnHandleCreated(EventArgs e) {
   base.OnHandleCreated(e);
   try { int dark=1; DwmSetWindowAttribute(Handle,20,ref dark,4); } catch { }
  }
 }

 internal sealed class GoldMeter:Control {
  internal int Level;
  internal GoldMeter() { DoubleBuffered=true; Height=14; }
  protected override void OnPaint(PaintEventArgs e) {
   e.Graphics.Clear(Color.FromArgb(38,35,29));
   // Level is clamped to 0–100 of the width, so level 50 on a 200-pixel control fills 100 pixels.
   // From 98 upward the bar turns salmon.
   using(Brush b=new SolidBrush(Level>=98?Color.Salmon:VoiceWindow.Gold))
    e.Graphics.FillRectangle(b,0,0,Width*Math.Max(0,Math.Min(100,Level))/100,Height);
  }
 }
}
