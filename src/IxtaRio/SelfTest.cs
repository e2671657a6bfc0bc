/*
 * Runs startup self-checks and returns a summary string when all pass, or throws
 * InvalidOperationException naming the first check that failed. It covers interop structure sizes,
 * microphone gain, every combination of the transmit flags, token and command packet parsing, and
 * the mixer. The flag checks write to Engine's shared statics and restore them in a finally block,
 * but SetMode also clears queued outgoing audio on any live link.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IxtaRio {
    public static class SelfTest {
        static void Check(bool ok, string name) {
            if (!ok) throw new InvalidOperationException("Pruefung fehlgeschlagen: " + name);
        }

        public static string Run() {
            Check(IntPtr.Size == 8, "64-bit");
            // The marshalled sizes must equal the sizes the audio API expects for these structures
            // in a 64-bit process, or buffer headers and formats would be read at the wrong
            // offsets.
            Check(Marshal.SizeOf(typeof(WinMM.Header)) == 48, "WAVEHDR ABI");
            Check(Marshal.SizeOf(typeof(WinMM.Format)) == 18, "WAVEFORMATEX ABI");
            Check(Marshal.SizeOf(typeof(WinMM.InCaps)) == 80, "WAVEINCAPSW ABI");
            Check(Marshal.SizeOf(typeof(WinMM.OutCaps)) == 84, "WAVEOUTCAPSW ABI");
            bool over;
            // The bytes are little-endian samples 10000 and -10000; gain 200 doubles them to 20000
            // and -20000 in place.
            byte[] sample = { 0x10, 0x27, 0xF0, 0xD8 };
            MicrophoneLevel.Apply(sample, 200, out over);
            Check(!over && BitConverter.ToInt16(sample,0) == 20000 && BitConverter.ToInt16(sample,2) == -20000, "Microphone gain preserves polarity");
            // Gain 400 on 20000 would reach 80000, so the result must clamp to 32767 and -32768
            // and report over.
            MicrophoneLevel.Apply(sample, 400, out over);
            Check(over && BitConverter.ToInt16(sample,0) == 32767 && BitConverter.ToInt16(sample,2) == -32768, "Microphone gain saturates without overflow");
            MicrophoneLevel.Apply(sample, 0, out over);
            Check(BitConverter.ToInt16(sample,0) == 0 && BitConverter.ToInt16(sample,2) == 0, "Zero microphone gain");
            bool oldArmed = Assistant.Engine.Armed, oldPtt = Assistant.Engine.Ptt, oldFocus = Assistant.Engine.Focused;
            bool oldContinuous = Assistant.Engine.Continuous;
            bool oldClosing = Assistant.Engine.Closing;
            try {
                // Bit 0 is Armed, 1 Ptt, 2 Focused, 3 Continuous and 4 Closing; (i & 17) == 1
                // means armed and not closing, and (i & 6) == 6 means Ptt with focus.
                for (int i = 0; i < 32; i++) {
                    Assistant.Engine.Armed = (i & 1) != 0;
                    Assistant.Engine.Ptt = (i & 2) != 0;
                    Assistant.Engine.Focused = (i & 4) != 0;
                    Assistant.Engine.Continuous = (i & 8) != 0;
                    Assistant.Engine.Closing = (i & 16) != 0;
                    bool expected = (i & 17) == 1 && (((i & 8) != 0) || ((i & 6) == 6));
                    Check(Assistant.Engine.CanTransmit == expected, "Transmit permission combination " + i);
                }
                Assistant.Engine.Armed = true;
                Assistant.Engine.Ptt = true;
                // Switching mode must disarm and clear Ptt even when both were set.
                Assistant.Engine.SetMode(true);
                Check(!Assistant.Engine.Armed && !Assistant.Engine.Ptt && Assistant.Engine.Continuous, "Mode change requires microphone activation");
            }
            finally {
                Assistant.Engine.Armed = oldArmed; Assistant.Engine.Ptt = oldPtt; Assistant.Engine.Focused = oldFocus;
                Assistant.Engine.Continuous = oldContinuous; Assistant.Engine.Closing = oldClosing;
            }
            string text = new string('a', 64);
            // 118 bytes is 44 bytes of header and sender, 9 of prefix, 64 token characters and one
            // trailing zero.
            byte[] loginToken = new byte[118];
            loginToken[0] = 0x1C; loginToken[1] = 0; loginToken[2] = (byte)loginToken.Length;
            for (int i = 3; i < 7; i++) loginToken[i] = 0xFF;
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("System"), 0, loginToken, 14, 6);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("EVVOICE1:" + text), 0, loginToken, 44, 73);
            string exact;
            Check(Assistant.Engine.TryToken(loginToken, loginToken.Length, out exact) && exact == text, "Private token parser");
            loginToken[3] = 0; Check(!Assistant.Engine.TryToken(loginToken, loginToken.Length, out exact), "Player speech not accepted as token");
            // Byte 53 is the first token character; a non-hex value must still be consumed but
            // return a null token.
            loginToken[3] = 0xFF; loginToken[53] = 90; Check(Assistant.Engine.TryToken(loginToken, loginToken.Length, out exact) && exact == null, "Invalid token hidden/rejected");
            Check(!Assistant.Engine.TryToken(loginToken, 10, out exact), "Truncated packet");
            byte[] command = Assistant.Engine.CommandPacket("[EVoice");
            Check(command[0] == 3 && command[2] == command.Length && command[command.Length - 1] == 0 && Encoding.ASCII.GetString(command, 8, 7) == "[EVoice", "UO command framing");
            byte[] voice = Assistant.Engine.CommandPacket("[Voice");
            Check(Assistant.Engine.IsVoiceCommand(voice, voice.Length), "ASCII Voice command");
            // "[EVoice" differs from "[Voice", so it must still reach the server.
            Check(!Assistant.Engine.IsVoiceCommand(command, command.Length), "EVoice still passes to server");
            // 26 bytes: 12 of header plus seven UTF-16 characters, and the zero flag byte selects
            // the UTF-16 path.
            byte[] full = new byte[13 + 13]; full[0] = 0xAD; full[2] = (byte)full.Length;
            Buffer.BlockCopy(Encoding.BigEndianUnicode.GetBytes("[vOiCe\0"), 0, full, 12, 14);
            Check(Assistant.Engine.IsVoiceCommand(full, full.Length), "Unicode Voice command");
            // Flag 0xC0 with a zero keyword count puts the UTF-8 text at offset 14, so 14 plus
            // seven bytes gives 21.
            byte[] encoded = new byte[21]; encoded[0] = 0xAD; encoded[2] = 21; encoded[3] = 0xC0;
            Buffer.BlockCopy(Encoding.UTF8.GetBytes("[Voice\0"), 0, encoded, 14, 7);
            Check(Assistant.Engine.IsVoiceCommand(encoded, encoded.Length), "Encoded Voice command");
            for (int n = 1; n <= 3; n++) {
                // For n = 1, 2, 3 the text starts at 15, 17 and 18, matching the offsets
                // IsVoiceCommand computes.
                int pos = 12 + ((n + 1) * 12 + 7) / 8;
                byte[] packed = new byte[pos + 7];
                packed[0] = 0xAD; packed[2] = (byte)packed.Length; packed[3] = 0xC0;
                packed[12] = (byte)(n >> 4); packed[13] = (byte)((n & 0x0F) << 4);
                Buffer.BlockCopy(Encoding.UTF8.GetBytes("[Voice\0"), 0, packed, pos, 7);
                Check(Assistant.Engine.IsVoiceCommand(packed, packed.Length), "Voice command with packed keywords " + n);
            }
            // Byte 12 of 0xFF makes the count 4080, above the 50 limit.
            encoded[12] = 0xFF; Check(!Assistant.Engine.IsVoiceCommand(encoded, encoded.Length), "Invalid keyword count rejected");
            byte[] status = Assistant.Engine.CommandPacket("[Voice status");
            Check(!Assistant.Engine.IsVoiceCommand(status, status.Length), "Only exact local command consumed");
            // Passing one byte less than the header length must fail the length check.
            Check(!Assistant.Engine.IsVoiceCommand(voice, voice.Length - 1), "Truncated Voice packet rejected");
            byte[] frame = new byte[640];
            // Each frame is 320 samples of 10000.
            for (int i = 0; i < 320; i++) { frame[i * 2] = 0x10; frame[i * 2 + 1] = 0x27; }
            Mixer mixer = new Mixer();
            mixer.Add(1, 0.5f, frame);
            // Gain 0.5 at volume 100 gives 5000.
            Check(BitConverter.ToInt16(mixer.Take(100,false),0) == 5000, "Distance gain");
            mixer.Add(1, 0.5f, frame);
            mixer.Add(2, 0.5f, frame);
            // Two speakers at 0.5 sum to 10000.
            Check(BitConverter.ToInt16(mixer.Take(100,false),0) == 10000, "Multiple speakers");
            mixer.Add(1, 1.0f, frame);
            Check(BitConverter.ToInt16(mixer.Take(100,true),0) == 0, "Mute");
            // Eight full-gain speakers would sum to 80000, so the result must stay positive and at
            // most 32760.
            for (uint p = 1; p <= 8; p++) mixer.Add(p, 1.0f, frame);
            int limited = BitConverter.ToInt16(mixer.Take(100,false),0);
            Check(limited > 0 && limited <= 32760, "Mixer limiter");
            // A second Take with nothing added must return silence.
            Check(BitConverter.ToInt16(mixer.Take(100,false),0) == 0, "Consumed frames not replayed");
            return "Client-Pruefungen bestanden: Audio-Strukturen, Tokenfilter, UO-Befehl, Mischer, Mikrofonpegel, Sendemodi und Mute.";
        }
    }
}
