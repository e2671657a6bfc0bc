/*
 * Builds and runs a WinForms settings window for proximity voice chat. It reads and writes a small
 * JSON preference file and pushes each control change straight into the static Engine. Run lays
 * out the controls from top to bottom, restores preferences through the apply delegate, and wires
 * events that update Engine and call save. A 100 ms timer then mirrors Engine and link state back
 * into the labels. A named event, separate per user and per install, keeps one window per role: a
 * second copy signals the first and exits, and in standalone mode the window hands over once the
 * game's event appears.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Assistant;

namespace IxtaRio
{
    internal static class VoiceWindow
    {
        internal static readonly Color Gold = Color.FromArgb(212, 175, 55);
        static readonly Color Ink = Color.FromArgb(17, 17, 19);
        static readonly Color Panel = Color.FromArgb(29, 28, 28);
        static Label TextLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Color.Gainsboro, Margin = new Padding(0, 6, 0, 6) };
        }
        static Button Button(string text)
        {
            return new Button { Text = text, AutoSize = true, MinimumSize = new Size(120, 36), FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Gold, Margin = new Padding(0, 4, 10, 4), Padding = new Padding(8, 0, 8, 0), FlatAppearance = { BorderColor = Gold, MouseOverBackColor = Color.FromArgb(56, 48, 29) } };
        }
        static ComboBox Combo()
        {
            return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel, ForeColor = Color.Gainsboro, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 0, 8) };
        }
        static CheckBox Check(string text)
        {
            return new CheckBox { Text = text, AutoSize = true, ForeColor = Color.Gainsboro, Margin = new Padding(0, 6, 14, 6) };
        }
        static FlowLayoutPanel Flow()
        {
            return new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
        }
        static void Row(TableLayoutPanel table, Control control)
        {
            // RowCount is incremented first, so each call appends a fresh row below the previous
            // one, and the order of Row calls is the visual order.
            int row = table.RowCount++;
            // Every row auto-sizes, so the single-column table grows with its content and the
            // outer panel scrolls.
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, 0, row);
        }
        static void Section(TableLayoutPanel table, string text)
        {
            Label label = TextLabel(text);
            label.ForeColor = Gold;
            label.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            label.Margin = new Padding(0, 14, 0, 4);
            Row(table, label);
        }
        static TrackBar Slider(int maximum, int value)
        {
            // The range starts at 0, and callers clamp the saved value into 0..maximum first,
            // because TrackBar rejects an out-of-range Value. Arrow keys move the slider by 5 and
            // page keys by 25.
            return new TrackBar { Minimum = 0, Maximum = maximum, Value = value, TickStyle = TickStyle.None, Dock = DockStyle.Fill, Height = 32, BackColor = Ink, SmallChange = 5, LargeChange = 25, Margin = Padding.Empty };
        }
        static Control SliderRow(string name, TrackBar slider, Label value)
        {
            // The row has three columns: a fixed 155 px for the name, the slider stretching across
            // the rest, and 65 px for the percentage label that the caller keeps updated.
            return new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty, ColumnStyles = { new ColumnStyle(SizeType.Absolute, 155f), new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.Absolute, 65f) }, Controls = { { TextLabel(name), 0, 0 }, { slider, 1, 0 }, { value, 2, 0 } } };
        }
        static void SelectDevice(ComboBox combo, string name)
        {
            // A null name is replaced before the lookup. A saved name that matches no listed
            // device gives -1 and falls back to index 0, the default-device entry.
            int found = combo.Items.IndexOf(name ?? "");
            combo.SelectedIndex = found < 0 ? 0 : found;
        }
        internal static void Run()
        {
            try
            {
                bool created;
                // The event belongs to the game role unless the window runs standalone, so the
                // setup window and the in-game window each have their own single-instance guard.
                using (EventWaitHandle signal = WindowSupport.CreateSignal(!Engine.StandaloneMode, out created))
                {
                    // Another window of the same role already owns the event. Setting it makes
                    // that window's timer consume the signal and show its panel, and this call
                    // returns without building a form.
                    if (!created) { signal.Set(); return; }
                    Application.EnableVisualStyles();
                    using (VoiceForm form = new VoiceForm())
                    using (ApplicationContext context = new ApplicationContext())
                    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                {
                    VoicePreferences prefs = WindowSupport.Load();
                    form.Text = "IxtaRio 0.7";
                    form.BackColor = Ink;
                    form.ForeColor = Color.Gainsboro;
                    form.Font = new Font("Segoe UI", 10f);
                    form.AutoScaleMode = AutoScaleMode.Dpi;
                    form.MinimumSize = new Size(560, 500);
                    Rectangle area = Screen.PrimaryScreen.WorkingArea;
                    // The saved size is clamped first to 560..1800 by 500..1400, then to the
                    // screen's working area. For example, a saved width of 2000 on a 1600-wide
                    // work area becomes 1800, then 1600, and a width of 300 becomes 560.
                    form.Size = new Size(Math.Min(area.Width, Math.Max(560, Math.Min(1800, prefs.Width))), Math.Min(area.Height, Math.Max(500, Math.Min(1400, prefs.Height))));
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.FormBorderStyle = FormBorderStyle.Sizable;
                    // The root panel scrolls while the table docked to its top auto-sizes, so a
                    // window smaller than the content shows a scrollbar instead of clipping rows.
                    Panel root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22, 12, 22, 18) };
                    TableLayoutPanel table = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty };
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                    root.Controls.Add(table);
                    form.Controls.Add(root);
                    Label title = TextLabel("E L E S M E R A");
                    title.ForeColor = Gold;
                    title.Font = new Font("Georgia", 25f, FontStyle.Bold);
                    Row(table, title);
                    Label subtitle = TextLabel("STIMMEN DER WELT  /  UMGEBUNGSSPRACHCHAT");
                    subtitle.ForeColor = Color.DarkGray;
                    Row(table, subtitle);
                    Label status = TextLabel("");
                    // A maximum height of 0 leaves the height unlimited, so long status text wraps
                    // at this width; the timer later matches the width to the table.
                    status.MaximumSize = new Size(650, 0);
                    Row(table, status);
                    FlowLayoutPanel buttons = Flow();
                    Button connect = Button("Verbinden"), disconnect = Button("Trennen"), game = Button("Zurueck ins Spiel");
                    buttons.Controls.AddRange(new Control[] { connect, disconnect, game });
                    Row(table, buttons);
                    CheckBox pin = Check("Immer im Vordergrund");
                    pin.Checked = prefs.Pinned;
                    Row(table, pin);
                    Section(table, "01  /  AUDIOGERAETE");
                    Row(table, TextLabel("Mikrofon"));
                    ComboBox mic = Combo();
                    Row(table, mic);
                    Row(table, TextLabel("Wiedergabe"));
                    ComboBox output = Combo();
                    Row(table, output);
                    // Index 0 is always the default entry, so each real device sits at its WinMM
                    // id plus one. Both apply and the change handlers subtract one, which gives -1
                    // for the default.
                    mic.Items.Add("Windows-Standardgeraet");
                    output.Items.Add("Windows-Standardgeraet");
                    WinMM.InCaps inputCaps;
                    // Enumeration is capped at 64 devices. A failed capabilities query (nonzero
                    // result) still adds a placeholder carrying the id, so the mapping from index
                    // to id stays aligned.
                    for (uint id = 0; id < Math.Min(64u, WinMM.waveInGetNumDevs()); id++)
                    {
                        uint capsResult = WinMM.waveInGetDevCapsW(new UIntPtr(id), out inputCaps, (uint)Marshal.SizeOf(typeof(WinMM.InCaps)));
                        mic.Items.Add(capsResult == 0 ? inputCaps.Name : "Mikrofon " + id);
                    }
                    WinMM.OutCaps outputCaps;
                    for (uint id = 0; id < Math.Min(64u, WinMM.waveOutGetNumDevs()); id++)
                    {
                        uint capsResult = WinMM.waveOutGetDevCapsW(new UIntPtr(id), out outputCaps, (uint)Marshal.SizeOf(typeof(WinMM.OutCaps)));
                        output.Items.Add(capsResult == 0 ? outputCaps.Name : "Wiedergabe " + id);
                    }
                    // Devices are restored before the change handlers are attached, so this step
                    // neither saves nor touches Engine; apply sets Engine afterwards.
                    SelectDevice(mic, prefs.Input);
                    SelectDevice(output, prefs.Output);
                    Section(table, "02  /  DEINE STIMME");
                    ComboBox mode = Combo();
                    mode.Items.Add("Push-to-Talk - Taste halten");
                    mode.Items.Add("Dauersenden - auch im Hintergrund");
                    // Mode is not stored in preferences, so the window always starts in
                    // push-to-talk. The handler is attached later, so this assignment does not
                    // reach Engine.
                    mode.SelectedIndex = 0;
                    Row(table, mode);
                    ComboBox talkKey = Combo();
                    string[] keys = { "Linke STRG", "Rechte STRG", "F8", "F9" };
                    // This array runs parallel to keys: the selected index picks both the shown
                    // name and the value passed to Engine.SelectTalkKey. Both arrays must
                    // therefore keep the same order and length, and the 0..3 clamps rely on that
                    // length.
                    int[] codes = { 1073742048, 1073742052, 1073741889, 1073741890 };
                    talkKey.Items.AddRange(keys);
                    talkKey.SelectedIndex = Math.Max(0, Math.Min(3, prefs.TalkKey));
                    Row(table, talkKey);
                    CheckBox arm = Check("Mikrofon aktivieren");
                    Row(table, arm);
                    // Gain ranges from 0 to 400 percent, while volume below ranges from 0 to 100.
                    TrackBar gain = Slider(400, Math.Max(0, Math.Min(400, prefs.MicGain)));
                    Label gainValue = TextLabel(gain.Value + " %");
                    Row(table, SliderRow("Mikrofonpegel", gain, gainValue));
                    GoldMeter meter = new GoldMeter { Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 4) };
                    Row(table, meter);
                    Label transmit = TextLabel("Mikrofon aus");
                    Row(table, transmit);
                    Section(table, "03  /  STIMMEN IN DEINER NAEHE");
                    TrackBar volume = Slider(100, Math.Max(0, Math.Min(100, prefs.Volume)));
                    Label volumeValue = TextLabel(volume.Value + " %");
                    Row(table, SliderRow("Sprachlautstaerke", volume, volumeValue));
                    CheckBox mute = Check("Sprachwiedergabe stumm");
                    Row(table, mute);
                    Label pause = TextLabel("Musik und Spieleffekte vorerst in den UO-Optionen einstellen.");
                    pause.ForeColor = Color.DarkGray;
                    Row(table, pause);
                    Label stats = TextLabel("");
                    stats.ForeColor = Color.DarkGray;
                    Row(table, stats);
                    Label error = TextLabel("");
                    error.ForeColor = Color.Salmon;
                    Row(table, error);
                    Label note = TextLabel("[Voice oeffnet dieses Fenster. X blendet es im Spiel aus.");
                    note.ForeColor = Gold;
                    Row(table, note);
                    // While loading is true, save does nothing, because apply writes restored
                    // values into controls whose change events would otherwise save half-restored
                    // state.
                    bool loading = false;
                    // Holds the last save failure. The timer shows it only when neither a clip
                    // warning nor an audio error takes precedence.
                    string saveError = "";
                    Action save = delegate()
                    {
                        if (loading) { return; }
                        prefs.Input = Convert.ToString(mic.SelectedItem);
                        prefs.Output = Convert.ToString(output.SelectedItem);
                        prefs.MicGain = gain.Value;
                        prefs.Volume = volume.Value;
                        prefs.Pinned = pin.Checked;
                        prefs.TalkKey = talkKey.SelectedIndex;
                        // Size is recorded only in the normal state, so a maximized or minimized
                        // window does not overwrite the restorable size.
                        if (form.WindowState == FormWindowState.Normal)
                        {
                            prefs.Width = form.Width;
                            prefs.Height = form.Height;
                        }
                        // A failed save becomes a message rather than an exception, because save
                        // runs inside event handlers; a later successful save clears the message.
                        try { WindowSupport.Save(prefs); saveError = ""; }
                        catch { saveError = "Einstellungen konnten nicht gespeichert werden."; }
                    };
                    // Reloads preferences from disk, pushes them into the controls with saving
                    // suppressed, then hands the controls' values to Engine and reapplies pinning.
                    // It runs at startup and each time the panel is asked to show, so settings
                    // saved by the other window instance are picked up.
                    Action apply = delegate()
                    {
                        loading = true;
                        prefs = WindowSupport.Load();
                        SelectDevice(mic, prefs.Input);
                        SelectDevice(output, prefs.Output);
                        gain.Value = Math.Max(0, Math.Min(400, prefs.MicGain));
                        volume.Value = Math.Max(0, Math.Min(100, prefs.Volume));
                        talkKey.SelectedIndex = Math.Max(0, Math.Min(3, prefs.TalkKey));
                        pin.Checked = prefs.Pinned;
                        // loading is cleared before Engine is updated, so Engine receives the
                        // clamped values the controls actually hold.
                        loading = false;
                        Engine.InputId = mic.SelectedIndex - 1;
                        Engine.OutputId = output.SelectedIndex - 1;
                        Engine.MicGain = gain.Value;
                        Engine.Volume = volume.Value;
                        Engine.SelectTalkKey(codes[talkKey.SelectedIndex]);
                        form.Pin(pin.Checked);
                    };
                    connect.Click += delegate { Engine.Connect(); };
                    // Disconnecting also disarms the mic, and the arm handler then clears any
                    // queued outgoing audio.
                    disconnect.Click += delegate { Engine.Disconnect(); arm.Checked = false; };
                    game.Click += delegate { form.FocusGame(); };
                    // Outside standalone mode, toggling the pin returns focus to the game.
                    pin.CheckedChanged += delegate { form.Pin(pin.Checked); save(); if (!Engine.StandaloneMode) { form.FocusGame(); } };
                    mic.SelectedIndexChanged += delegate { Engine.InputId = mic.SelectedIndex - 1; save(); };
                    output.SelectedIndexChanged += delegate { Engine.OutputId = output.SelectedIndex - 1; save(); };
                    talkKey.SelectedIndexChanged += delegate { Engine.SelectTalkKey(codes[talkKey.SelectedIndex]); save(); };
                    gain.ValueChanged += delegate { Engine.MicGain = gain.Value; gainValue.Text = gain.Value + " %"; save(); };
                    volume.ValueChanged += delegate { Engine.Volume = volume.Value; volumeValue.Text = volume.Value + " %"; save(); };
                    // Index 1 means continuous sending. Any mode change disarms the mic, and the
                    // talk-key list is enabled only in push-to-talk.
                    mode.SelectedIndexChanged += delegate { Engine.SetMode(mode.SelectedIndex == 1); arm.Checked = false; talkKey.Enabled = mode.SelectedIndex == 0; };
                    // Engine.Link is copied to a local so the null check and the call use the same
                    // reference; unchecking drops queued outgoing audio.
                    arm.CheckedChanged += delegate { Engine.Armed = arm.Checked; VoiceLink link = Engine.Link; if (!arm.Checked && link != null) { link.ClearOutgoing(); } };
                    mute.CheckedChanged += delegate { Engine.Muted = mute.Checked; };
                    form.ResizeEnd += delegate { save(); };
                    // Closing always saves first. In game mode, unless Engine is shutting down,
                    // the close is cancelled and the form only hides, so the loop keeps running
                    // and a later signal can show it again; otherwise the context's loop ends.
                    form.FormClosing += delegate(object sender, FormClosingEventArgs e)
                    {
                        save();
                        if (!Engine.StandaloneMode && !Engine.Closing)
                        {
                            e.Cancel = true;
                            form.Hide();
                        }
                        else
                        {
                            context.ExitThread();
                        }
                    };
                    // Runs once before the loop starts, so Engine begins with the restored
                    // devices, levels and talk key.
                    apply();
                    if (Engine.StandaloneMode)
                    {
                        // In standalone mode, connecting, arming, muting and returning to the game
                        // are disabled, and the panel is shown at once instead of waiting for a
                        // signal.
                        mode.Enabled = connect.Enabled = disconnect.Enabled = arm.Enabled = game.Enabled = mute.Enabled = false;
                        note.Text = "Geraete und Pegel vorbereiten. Fuer Sprachchat das Spiel starten.";
                        form.ShowPanel(pin.Checked);
                    }
                    // Reading Handle creates the native window even though, in game mode, the form
                    // is not shown yet.
                    IntPtr ensureHandle = form.Handle;
                    // The tick polls Engine state on the UI thread ten times a second, so all
                    // control updates stay on that thread.
                    timer.Interval = 100;
                    timer.Tick += delegate
                    {
                        if (Engine.Closing) { context.ExitThread(); return; }
                        // Once the game instance's event exists, the standalone window saves,
                        // wakes the game window so it shows its panel, and ends its own loop.
                        if (Engine.StandaloneMode && WindowSupport.GameAvailable())
                        {
                            save();
                            WindowSupport.Signal(true);
                            context.ExitThread();
                            return;
                        }
                        // WaitOne(0) checks without blocking and, since the event is auto-reset,
                        // consumes the signal. Exchange likewise reads and clears ShowRequested in
                        // one step, so each request shows the panel once.
                        if (signal.WaitOne(0) || Interlocked.Exchange(ref Engine.ShowRequested, 0) != 0)
                        {
                            apply();
                            form.ShowPanel(pin.Checked);
                        }
                        VoiceLink link = Engine.Link;
                        status.Text = Engine.StandaloneMode ? "VORBEREITUNG - Sprachverbindung nach dem Einloggen verfuegbar." : link == null ? Engine.Message : link.Status;
                        // Keeps the wrap width in step with the table as the window is resized,
                        // never below 280 px.
                        status.MaximumSize = new Size(Math.Max(280, table.ClientSize.Width - 8), 0);
                        if (!Engine.StandaloneMode)
                        {
                            connect.Enabled = !Engine.Busy;
                        }
                        // The checkbox follows Engine.Armed. Assigning only when they differ
                        // avoids raising CheckedChanged, and its write back to Engine, on every
                        // tick.
                        if (arm.Checked != Engine.Armed) { arm.Checked = Engine.Armed; }
                        meter.Level = Engine.Peak;
                        meter.Invalidate();
                        // Live requires Engine to allow transmission and the link to be ready.
                        // Otherwise the label tells an armed but silent mic apart from a disarmed
                        // one.
                        bool live = Engine.CanTransmit && link != null && link.Ready;
                        transmit.Text = live ? (Engine.Continuous ? "LIVE - Dauersenden, auch im Hintergrund" : "LIVE - " + keys[talkKey.SelectedIndex]) : (Engine.Armed ? "Mikrofon bereit / kein Versand" : "Mikrofon aus");
                        transmit.ForeColor = live ? Gold : Color.DarkGray;
                        stats.Text = link == null ? "Hoerradius: 18 Felder  |  Voice 0.7" : "Gesendet: " + Interlocked.Read(ref link.Sent) + "   Empfangen: " + Interlocked.Read(ref link.Received);
                        // The clip warning shows only while armed and while Engine.Clock is before
                        // the ClipUntil deadline in milliseconds. It outranks an audio error,
                        // which in turn outranks a save error.
                        bool clip = Engine.Armed && Engine.Clock.ElapsedMilliseconds < Interlocked.Read(ref Engine.ClipUntil);
                        error.Text = clip ? "Pegel am Limit - Mikrofonpegel senken." : (Engine.AudioError.Length > 0 ? Engine.AudioError : saveError);
                    };
                    timer.Start();
                    // Blocks here running the message loop until the close handler or the timer
                    // calls ExitThread; the using blocks then dispose the timer, context, form and
                    // signal.
                    Application.Run(context);
                    timer.Stop();
                }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or running the window is reported by its message
                // alone, and Run returns.
                MessageBox.Show(ex.Message, "IxtaRio - Fensterfehler");
            }
        }
    }
    /// <summary>
    /// The field defaults cover both a missing file and JSON that omits a field, since
    /// deserialization sets only the fields it finds. Width and Height defaults go through the same
    /// clamps as saved values.
    /// </summary>
    public sealed class VoicePreferences
    {
        public bool Pinned;
        public int TalkKey;
        public int MicGain = 100;
        public int Volume = 80;
        public int Width = 760;
        public int Height = 790;
        public string Input = "";
        public string Output = "";
    }
    internal static class WindowSupport
    {
        /// <summary>
        /// This is the parent of the assembly's directory, so the preference file and the event
        /// names are tied to one install location above the binaries.
        /// </summary>
        internal static string Root { get { return Directory.GetParent(Path.GetDirectoryName(typeof(WindowSupport).Assembly.Location)).FullName; } }
        static string EventName(bool game)
        {
            // Hashing the upper-cased root together with the user name keeps events apart per
            // install and per user. The name also stays a fixed-length hex string whatever the
            // path contains.
            string material = Root.ToUpperInvariant() + "|" + WindowsIdentity.GetCurrent().Name;
            using (SHA256 hash = SHA256.Create())
            {
                // The Local\ prefix places the event in the current session's namespace, and the
                // role selects the Game or Setup name.
                return "Local\\IxtaRio" + (game ? "Game" : "Setup") + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "");
            }
        }
        internal static EventWaitHandle CreateSignal(bool game, out bool created)
        {
            // The event is auto-reset and starts unset; created is false when an event of that
            // name already exists, which Run treats as another instance of the same role.
            return new EventWaitHandle(false, EventResetMode.AutoReset, EventName(game), out created);
        }
        internal static bool Signal(bool game)
        {
            // Returns true only when the named event exists and could be set. A missing event or
            // denied access gives false, which Main reads as no game instance running.
            try { using (EventWaitHandle again = EventWaitHandle.OpenExisting(EventName(game))) { again.Set(); } return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        internal static bool GameAvailable()
        {
            // Only checks that the event exists, without setting it, so polling does not wake the
            // game window.
            try { using (EventWaitHandle.OpenExisting(EventName(true))) { return true; } }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        internal static VoicePreferences Load()
        {
            try
            {
                string path = Path.Combine(Root, "voice-preferences.json");
                // A file of 16384 bytes or more is ignored, and a null result or any read or parse
                // error falls back to defaults, so a damaged file does not stop the window
                // opening.
                if (File.Exists(path) && new FileInfo(path).Length < 16384) { return new JavaScriptSerializer().Deserialize<VoicePreferences>(File.ReadAllText(path)) ?? new VoicePreferences(); }
            }
            catch (Exception) { }
            return new VoicePreferences();
        }
        internal static void Save(VoicePreferences prefs)
        {
            string final = Path.Combine(Root, "voice-preferences.json");
            // A unique temporary name next to the target means the final file is swapped in only
            // after the full text has been written.
            string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Root);
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(prefs), new UTF8Encoding(false));
                // Replace needs an existing target, so the first save moves the file instead; no
                // backup copy is kept.
                if (File.Exists(final)) { File.Replace(temp, final, null); } else { File.Move(temp, final); }
            }
            finally { if (File.Exists(temp)) { File.Delete(temp); } }
        }
    }
    internal static class Standalone
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // If the game's window event exists, this launch only wakes that window and exits;
            // otherwise the window runs in standalone preparation mode.
            if (WindowSupport.Signal(true))
            {
                return;
            }
            Engine.StandaloneMode = true;
            VoiceWindow.Run();
        }
    }
}
