/*
 * Tests of the plug-in's self-check and of saving and loading voice preferences through
 * WindowSupport. They use no client fixture and work on the real preferences file, deleting it
 * afterwards.
 */
using System.IO;
using IxtaRio;
using Xunit;

// The tests share Engine's static state, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    public class SetupTests {
        /// <summary>
        /// This is the same file that Client.Dispose deletes, so these tests and the client tests
        /// never leave it behind for each other.
        /// </summary>
        static string PreferencesFile { get { return Path.Combine(WindowSupport.Root, "voice-preferences.json"); } }

        [Fact]
        public void SelfTestPasses() {
            // Only the prefix is fixed; what follows it is not checked.
            Assert.StartsWith("Client-Pruefungen bestanden: ", SelfTest.Run());
        }

        [Fact]
        public void SavedSettingsLoadAgain() {
            try {
                WindowSupport.Save(new VoicePreferences { Pinned = true, TalkKey = 2, MicGain = 250, Volume = 40, Width = 900, Height = 700, Input = "Mic", Output = "Out" });
                // A second save replaces the existing file.
                WindowSupport.Save(new VoicePreferences { Pinned = true, TalkKey = 3, MicGain = 150, Volume = 30, Width = 800, Height = 600, Input = "Datei-Mikrofon", Output = "Lautsprecher" });
                VoicePreferences loaded = WindowSupport.Load();
                Assert.True(loaded.Pinned);
                Assert.Equal(new object[] { 3, 150, 30, 800, 600, "Datei-Mikrofon", "Lautsprecher" }, new object[] { loaded.TalkKey, loaded.MicGain, loaded.Volume, loaded.Width, loaded.Height, loaded.Input, loaded.Output });
                // The pattern matches the file and any file whose name extends it, so exactly one
                // match means nothing else is left next to it.
                Assert.Single(Directory.GetFiles(WindowSupport.Root, "voice-preferences.json*"));
            }
            finally { File.Delete(PreferencesFile); }
        }

        [Fact]
        public void UnreadableSettingsGiveDefaults() {
            try {
                // The text is not in the saved format, and the 250 in it must not be picked up:
                // the expected gain stays 100.
                File.WriteAllText(PreferencesFile, "MicGain = 250");
                VoicePreferences loaded = WindowSupport.Load();
                // The defaults: not pinned, key 0, gain 100, volume 80, a 760 by 790 window and no
                // named devices.
                Assert.Equal(new object[] { false, 0, 100, 80, 760, 790, "", "" }, new object[] { loaded.Pinned, loaded.TalkKey, loaded.MicGain, loaded.Volume, loaded.Width, loaded.Height, loaded.Input, loaded.Output });
            }
            finally { File.Delete(PreferencesFile); }
        }
    }
}
