// Stand-in for the game client's plug-in API, which the client hands to a plug-in and no registry
// serves. It holds only the header and the delegate types that Assistant.Engine uses.
using System;
using System.Runtime.InteropServices;

public static class CUO_API {
    /// <summary>
    /// The header the client passes to Install: the client's own entries first, then the slots
    /// the plug-in fills with its callbacks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PluginHeader {
        public IntPtr HWND;
        public IntPtr GetPlayerPosition;
        public IntPtr Send;
        public IntPtr OnRecv;
        public IntPtr OnSend;
        public IntPtr Tick;
        public IntPtr OnInitialize;
        public IntPtr OnClientClosing;
        public IntPtr OnDisconnected;
        public IntPtr OnHotkeyPressed;
        public IntPtr OnFocusLost;
        public IntPtr OnFocusGained;
    }
    public delegate bool OnPacketSendRecv(ref byte[] packet, ref int length);
    public delegate bool OnGetPlayerPosition(out int x, out int y, out int z);
    public delegate bool OnHotkey(int key, int mod, bool pressed);
    public delegate void OnTick();
    public delegate void OnInitialize();
    public delegate void OnClientClose();
    public delegate void OnDisconnected();
    public delegate void OnFocusLost();
    public delegate void OnFocusGained();
}
