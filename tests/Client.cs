using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Assistant;
using IxtaRio;
using Xunit;

namespace Tests {
    /// <summary>
    /// One stand-in game client for all tests: it loads the plug-in as GameHost.exe does, and its
    /// output is kept for the tests to read.
    /// </summary>
    public sealed class Client : IDisposable {
        public readonly StringWriter Output = new StringWriter();
        public readonly GameHost Host;
        public readonly string Capture = Path.GetTempFileName(), Playback = Path.GetTempFileName();

        public Client() {
            Console.SetOut(TextWriter.Synchronized(Output));
            // Ten seconds of a 500 Hz tone for the stand-in microphone.
            byte[] tone = new byte[320000];
            for (int i = 0; i < tone.Length / 2; i++) BitConverter.GetBytes((short)(8000 * Math.Sin(i * Math.PI / 16))).CopyTo(tone, i * 2);
            File.WriteAllBytes(Capture, tone);
            Environment.SetEnvironmentVariable("WINMM_CAPTURE", Capture);
            Environment.SetEnvironmentVariable("WINMM_PLAYBACK", Playback);
            VoiceServer.Start();
            Host = new GameHost(typeof(Engine).Assembly.Location);
            Host.OnInitialize();
            Until(() => WindowSupport.GameAvailable());
        }

        /// <summary>
        /// Runs the client loop, as GameHost's main thread does, until the condition holds.
        /// </summary>
        public void Until(Func<bool> condition, int milliseconds = 10000) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "Zeitlimit");
                Host.Step();
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Connect, and run the client until the link to the voice server is ready.
        /// </summary>
        public VoiceLink Session() {
            Engine.Connect();
            Until(() => Engine.Link != null && Engine.Link.Ready);
            return Engine.Link;
        }

        public void Steps(int milliseconds) {
            long end = Engine.Clock.ElapsedMilliseconds + milliseconds;
            Until(() => Engine.Clock.ElapsedMilliseconds > end);
        }

        /// <summary>
        /// The game window, which Mono lists among the open forms once it was first shown.
        /// </summary>
        public bool Shown {
            get { Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null; return form != null && (bool)form.Invoke((Func<bool>)(() => form.Visible)); }
        }

        /// <summary>
        /// The window's X, which in the game only hides it.
        /// </summary>
        public void CloseWindow() {
            if (Application.OpenForms.Count > 0) { Form form = Application.OpenForms[0]; form.Invoke((Action)form.Close); }
        }

        public string Take() {
            string text = Output.ToString();
            Output.GetStringBuilder().Clear();
            return text;
        }

        public void Dispose() {
            Host.OnClientClosing();
            Until(() => !WindowSupport.GameAvailable());
            File.Delete(Capture);
            File.Delete(Playback);
            File.Delete(Path.Combine(WindowSupport.Root, "voice-preferences.json"));
        }
    }

    /// <summary>
    /// Closing the client ends the plug-in's window and audio threads for good, so this client
    /// runs in an application domain of its own, with its own Engine.
    /// </summary>
    public sealed class ClosingClient : MarshalByRefObject {
        public string Close() {
            GameHost host = new GameHost(typeof(Engine).Assembly.Location);
            Engine.Connect();
            host.Step();
            bool pending = Engine.Busy;
            host.OnClientClosing();
            return pending + " " + Engine.Busy + " " + Engine.Message;
        }
    }

    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<Client> { }
}
