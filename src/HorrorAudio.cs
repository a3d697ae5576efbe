/*
 * Synthesizes three short mono 16-bit WAV clips in memory when the class is first used. Noise
 * plays a glass or thud clip, and Raid plays the alarm clip; any playback exception is ignored.
 */
using System;
using System.IO;
using System.Media;
using System.Text;

namespace Ixvolin
{
    public static class HorrorAudio
    {
        private static SoundPlayer thud = Tone(85, .19, false), glass = Tone(1700, .42, true), alarm = Tone(140, 1, true);
        private static SoundPlayer Tone(double frequency, double duration, bool rough)
        {
            MemoryStream ms = new MemoryStream(); BinaryWriter w = new BinaryWriter(ms); int samples = (int)(22050 * duration);
            // This writes the header for 22050 Hz mono 16-bit PCM. The byte rate of 44100 and
            // block align of 2 follow from two bytes per sample, and the RIFF size is 36 header
            // bytes plus the data bytes.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
            Random random = new Random(3);
            for (int i = 0; i < samples; i++)
            {
                double t = i / 22050.0;
                double v = Math.Sin(t * frequency * 6.28318) * (rough ? .65 : 1) + (rough ? (random.NextDouble() * 2 - 1) * .35 : 0);
                // The envelope exp(-5t/duration) fades each clip to about e^-5 at its end.
                w.Write((short)(v * Math.Exp(-t * 5 / duration) * 6000));
            }
            ms.Position = 0; return new SoundPlayer(ms);
        }
        public static void Noise(bool broken) { try { (broken ? glass : thud).Play(); } catch { } }
        public static void Raid() { try { alarm.Play(); } catch { } }
    }
}
