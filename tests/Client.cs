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

        public Client() {
            Console.SetOut(TextWriter.Synchronized(Output));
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

        public void Hide() {
            if (Application.OpenForms.Count > 0) { Form form = Application.OpenForms[0]; form.Invoke((Action)form.Hide); }
        }

        public string Take() {
            string text = Output.ToString();
            Output.GetStringBuilder().Clear();
            return text;
        }

        public void Dispose() {
            Host.OnClientClosing();
            Until(() => !WindowSupport.GameAvailable());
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
