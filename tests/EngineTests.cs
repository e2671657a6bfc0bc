using System;
using Assistant;
using IxtaRio;
using Xunit;

namespace Tests {
    [Collection("Client")]
    public class EngineTests {
        readonly Client client;
        /// <summary>
        /// Take empties the captured console, so a test's output assertions see only lines printed
        /// after it started.
        /// </summary>
        public EngineTests(Client client) { this.client = client; client.Take(); }

        [Fact]
        public void InstallBindsCallbacksAndInitializeStartsOnce() {
            GameHost host = client.Host;
            // Callback<T> gives null for a zero pointer, so any slot that Install left unfilled
            // would show up here as a null delegate.
            Assert.DoesNotContain(null, new Delegate[] { host.OnRecv, host.OnSend, host.Tick, host.OnInitialize, host.OnClientClosing, host.OnDisconnected, host.OnHotkeyPressed, host.OnFocusLost, host.OnFocusGained });
            Assert.True(WindowSupport.GameAvailable());
            // The window is hidden first, so a visible window after the second OnInitialize could
            // only come from that call.
            client.CloseWindow();
            // A second window thread would find the game's event and ask the first to show.
            host.OnInitialize();
            // 400 ms on the engine's clock is about two dozen client passes of 15 ms each, which
            // gives any second window thread time to act.
            client.Steps(400);
            Assert.False(client.Shown);
            // The audio thread resets the level meter while no link is open.
            Engine.Peak = 50;
            // One hundred milliseconds of client passes are enough for the reset to be seen, since
            // no link was opened.
            client.Steps(100);
            Assert.Equal(0, Engine.Peak);
        }

        [Fact]
        public void VoiceCommandOpensWindowAndStaysLocal() {
            // The plug-in keeps this exact line back, so the host prints the held-back message and
            // never passes it to the server.
            client.Host.Type("[Voice");
            client.Until(() => client.Shown);
            // X only hides the window in the game, so [Voice shows it again.
            client.CloseWindow();
            Assert.False(client.Shown);
            client.Host.Type("[Voice");
            client.Until(() => client.Shown);
            client.Host.Type("[Voice status");
            client.Host.Type("[EVoice");
            string output = client.Take();
            // The newline is needed because the "[Voice status" line also starts with "[Voice",
            // and a bare Contains would match either line.
            Assert.Contains("Vom Plug-in zurueckgehalten: [Voice" + Environment.NewLine, output);
            Assert.DoesNotContain("Server hoert: [Voice" + Environment.NewLine, output);
            // Only the bare command is held back: a line that merely starts with it still reaches
            // the server.
            Assert.Contains("Server hoert: [Voice status", output);
            Assert.Contains("Server: Sprachfreigabe erteilt", output);
        }

        [Fact]
        public void ConnectAsksTheServerOnlyInTheWorld() {
            Engine.Connect();
            client.Until(() => Engine.Busy);
            // The status message is expected as soon as Busy turns true, while the grant is still
            // pending.
            Assert.Equal("Warte auf ServUO-Freigabe ...", Engine.Message);
            // The grant is consumed and opens the link: pin, handshake and audio format pass.
            client.Until(() => Engine.Link != null && Engine.Link.Ready);
            Assert.Equal("Verbunden - Umgebungssprachchat (18 Felder)", Engine.Link.Status);
            string output = client.Take();
            Assert.Contains("Server: Sprachfreigabe erteilt", output);
            Assert.Contains("Sprachserver: Sitzung", output);
            // Step prints a game message only when OnRecv returns true, so its absence means the
            // plug-in consumed the server's EVVOICE1 system message.
            Assert.DoesNotContain("Spielnachricht", output);
            Engine.Disconnect();
            // After /logout, GameHost.Position returns false.
            client.Host.Type("/logout");
            client.Steps(250);
            Engine.Connect();
            client.Steps(50);
            // Connect is expected to refuse at once with a login message, without going busy.
            Assert.Equal("Bitte zuerst mit einer Spielfigur einloggen.", Engine.Message);
            Assert.False(Engine.Busy);
            // Any [EVoice that was sent would appear both as an outgoing line and as the server's
            // reply, so neither may be in the output.
            Assert.DoesNotContain("[EVoice", client.Take());
            // This restores the logged-in state that later tests on the shared client expect.
            client.Host.Type("/login");
            client.Steps(250);
        }

        [Fact]
        public void LeavingTheWorldAndDisconnectEndTheSession() {
            VoiceLink link = client.Session();
            client.Host.Type("/logout");
            client.Steps(250);
            // Logging out is expected to close an open link within 250 ms and to tell the player
            // to reconnect.
            Assert.Equal("Spielfigur abgemeldet. Bitte nach Login neu verbinden.", Engine.Message);
            Assert.True(link.Closed);
            Assert.False(Engine.Busy);
            client.Host.Type("/login");
            client.Steps(250);
            link = client.Session();
            // The callback is called directly and the checks follow with no client passes, so
            // disconnect handling is expected to finish inside the callback.
            client.Host.OnDisconnected();
            Assert.Equal("Spielverbindung getrennt. Nach Login neu verbinden.", Engine.Message);
            Assert.True(link.Closed);
            Assert.False(Engine.Busy);
        }

        [Fact]
        public void ClosingTheClientEndsTheSession() {
            // The new domain reuses this domain's setup, so it can load the test and plug-in
            // assemblies and gets its own copy of Engine's statics.
            AppDomain domain = AppDomain.CreateDomain("Closing", null, AppDomain.CurrentDomain.SetupInformation);
            try {
                ClosingClient closing = (ClosingClient)domain.CreateInstanceAndUnwrap(typeof(ClosingClient).Assembly.FullName, typeof(ClosingClient).FullName);
                // The expected text is Busy after Connect and one Step, then Busy after closing,
                // then the message closing left behind: busy first, idle after, and a closing
                // message.
                Assert.Equal("True False Client beendet.", closing.Close());
            }
            finally { AppDomain.Unload(domain); }
        }
    }
}
