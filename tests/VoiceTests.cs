using System;
using System.IO;
using System.Threading;
using Assistant;
using IxtaRio;
using Xunit;

namespace Tests {
    [Collection("Client")]
    public class VoiceTests {
        readonly Client client;
        public VoiceTests(Client client) { this.client = client; client.Take(); }

        /// <summary>
        /// The largest sample the stand-in speaker wrote from this byte on.
        /// </summary>
        int Loudest(long from) {
            // Samples are read as 16-bit little-endian values.
            byte[] pcm = File.ReadAllBytes(client.Playback);
            int loudest = 0;
            // Masking the low bit starts at an even offset, so pairs stay aligned to samples. The
            // bytes 0x40, 0x1F give 0x1F40 = 8000. The short cast restores the sign, and Abs on
            // the widened int also handles -32768.
            for (long i = from & ~1L; i + 1 < pcm.Length; i += 2) loudest = Math.Max(loudest, Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8))));
            return loudest;
        }

        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit value even in a 32-bit process.
        /// </summary>
        long Sent(VoiceLink link) { return Interlocked.Read(ref link.Sent); }

        [Fact]
        public void WithdrawnGrantGetsTheServersReason() {
            Engine.Connect();
            // The link object exists before it is ready, so the grant can be withdrawn while it is
            // still waiting.
            client.Until(() => Engine.Link != null);
            VoiceLink link = Engine.Link;
            // The link waits before it connects; meanwhile the player ends the grant.
            client.Host.Type("[EVoice off");
            client.Until(() => link.Closed);
            Assert.Equal("Verbindung beendet: Anmeldung noch nicht freigegeben. Sichtbar werden und neu verbinden.", link.Status);
        }

        [Fact]
        public void ContinuousTalkComesBackUnlessDisarmedOrMuted() {
            VoiceLink link = client.Session();
            try {
                Engine.SetMode(true);
                Engine.Armed = true;
                // Only samples written after this length count, so earlier playback cannot satisfy
                // the check.
                long start = new FileInfo(client.Playback).Length;
                client.Until(() => Interlocked.Read(ref link.Received) > 10 && Engine.Peak > 0);
                // The relayed tone must come back at more than half of its 8000 amplitude.
                Assert.True(Loudest(start) > 4000);
                Engine.Armed = false;
                // The first 200 ms let frames already in flight drain; after that, the sent count
                // must stay the same for 300 ms.
                client.Steps(200);
                long sent = Sent(link);
                client.Steps(300);
                Assert.Equal(sent, Sent(link));
                Engine.Muted = true;
                Engine.Armed = true;
                client.Steps(100);
                // Frames must keep arriving while muted, yet every sample written since this point
                // must be zero: muting silences playback, not reception.
                long muted = new FileInfo(client.Playback).Length, received = Interlocked.Read(ref link.Received);
                client.Until(() => Interlocked.Read(ref link.Received) > received + 10);
                Assert.Equal(0, Loudest(muted));
            }
            finally { Engine.Muted = false; Engine.SetMode(false); Engine.Disconnect(); }
        }

        [Fact]
        public void TalkKeySendsOnlyWhileHeldInTheFocusedGame() {
            VoiceLink link = client.Session();
            try {
                Engine.Armed = true;
                client.Steps(200);
                // Push-to-talk is the mode here, restored by the previous test's cleanup, so being
                // armed without the key held must send nothing on the fresh link.
                Assert.Equal(0, Sent(link));
                // lctrl maps to the host's key code for left control.
                client.Host.Type("/key lctrl down");
                client.Until(() => Sent(link) > 5);
                client.Host.Type("/key lctrl up");
                // The same drain-then-stable check as in the continuous test: after the key is
                // released, sending must stop.
                client.Steps(100);
                long sent = Sent(link);
                client.Steps(300);
                Assert.Equal(sent, Sent(link));
                client.Host.Type("/key lctrl down");
                client.Until(() => Sent(link) > sent + 5);
                // Focus loss stops push-to-talk while the key is still held.
                client.Host.Type("/blur");
                client.Steps(100);
                sent = Sent(link);
                client.Steps(300);
                Assert.Equal(sent, Sent(link));
            }
            finally { client.Host.Type("/focus"); Engine.Disconnect(); }
        }

        [Fact]
        public void DisconnectClosesTheLinkAndEndsTheVoiceSession() {
            VoiceLink link = client.Session();
            // Clearing first means the wait below can only be satisfied by this disconnect's
            // server lines.
            client.Take();
            Engine.Disconnect();
            Assert.True(link.Closed);
            Assert.Null(Engine.Link);
            Assert.Equal("Sprachchat getrennt.", Engine.Message);
            // Disconnect is expected to make the game server end the voice session and the voice
            // server then close it, printing " geschlossen, " from its cleanup.
            client.Until(() => client.Output.ToString().Contains("Server: Sprachsitzung beendet.") && client.Output.ToString().Contains(" geschlossen, "));
        }
    }
}
