/*
 * Builds a short coin chime as an in-memory WAV once, when the class is first used, and plays it
 * on request. Any failure while building or playing is swallowed, so sound is simply skipped.
 */
using System;
using System.IO;
using System.Media;
using System.Text;

namespace Ixvolin {
public static class Sound {
  static SoundPlayer coin;
  static Sound() {
    try {
      var ms = new MemoryStream(); var w = new BinaryWriter(ms);
      // The header declares 16-bit mono PCM at 22050 Hz, so the byte rate is 22050 × 2 = 44100 and
      // each of the 5000 samples takes 2 bytes.
      int n = 5000; w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
      // The first 2200 samples are an 880 Hz sine and the rest are 1320 Hz, both at peak 4000 and
      // fading by exp(-14t).
      for (int i = 0; i < n; i++) { double t = i / 22050.0; w.Write((short)(Math.Sin(t * (i < 2200 ? 880 : 1320) * 2 * Math.PI) * Math.Exp(-t * 14) * 4000)); }
      ms.Position = 0; coin = new SoundPlayer(ms); coin.Load();
    } catch { }
  }
  public static void PlayCoin() { try { if (coin != null) coin.Play(); } catch { } }
}
}
