/*
 * Produces short WAV clips by name. A same-named .wav file beside the executable is used when
 * present; otherwise a clip is synthesised from a note list. Get loads or builds each clip once
 * and caches it under a lock. Play and PlaySync hand the bytes to SoundPlayer through a memory
 * stream.
 */
using System.IO;
using System.Media;

namespace SmartClone.App;

/// <summary>App sounds. PCM jingles are synthesised in code (no sound files to ship); a optional $AppDir\{name}.wav overrides any of them.
/// Play is non-blocking (SoundPlayer.Play).</summary>
public static class Sounds
{
    public static bool Enabled = true;
    private const int Rate = 22050;

    /// <summary>
    /// Each note holds a frequency in Hz, a length in ms and a volume from 0 to 1. Wav uses .5 when
    /// the volume is missing.
    /// </summary>
    private static readonly Dictionary<string, double[][]> Jingles = new()
    {
        ["startup"]    = [[523, 90, .5], [659, 90, .5], [784, 90, .5], [1047, 200, .6]],   // C5 E5 G5 C6
        ["shutdown"]   = [[784, 110, .5], [587, 110, .5], [392, 240, .5]],                 // G5 D5 G4
        ["connect"]    = [[880, 70, .5], [1319, 130, .6]],                                 // A5 E6
        ["disconnect"] = [[740, 70, .5], [440, 150, .5]],                                  // F#5 A4
    };

    private static readonly Dictionary<string, byte[]> Cache = [];
    private static readonly object Lock = new();

    private static byte[] Tone(double freq, double ms, double vol)
    {
        // Samples are mono and 16-bit. A 90 ms note gives 22050*90/1000 = 1984 samples, or 3968
        // bytes, with att = 238 samples of linear fade-in and fade-out.
        var n = (int)(Rate * ms / 1000);
        var pcm = new byte[n * 2];
        int att = Math.Max(1, (int)(n * 0.12));
        for (int i = 0; i < n; i++)
        {
            double env = i < att ? i / (double)att : i > n - att ? (n - i) / (double)att : 1.0;
            double t = i / (double)Rate;
            // The fundamental plus a quarter-strength octave peaks near 1.25. Times 0.8, that
            // stays within ±1; the envelope and volume then scale it into the 16-bit range, stored
            // low byte first.
            double s = Math.Sin(2 * Math.PI * freq * t) + 0.25 * Math.Sin(2 * Math.PI * freq * 2 * t);
            short v = (short)(Math.Max(-1, Math.Min(1, s * 0.8)) * env * vol * 32767);
            pcm[2 * i] = (byte)(v & 0xFF); pcm[2 * i + 1] = (byte)((v >> 8) & 0xFF);
        }
        return pcm;
    }

    private static byte[] Wav(double[][] notes)
    {
        var pcm = new MemoryStream();
        foreach (var nd in notes) { var b = Tone(nd[0], nd[1], nd.Length > 2 ? nd[2] : .5); pcm.Write(b, 0, b.Length); }
        var data = pcm.ToArray();
        var ms = new MemoryStream(); var bw = new BinaryWriter(ms);
        // Writes the standard 44-byte PCM header: RIFF size 36 plus the data length, a 16-byte fmt
        // chunk, format 1, one channel, 22050 Hz, 44100 bytes per second, 2-byte blocks and 16
        // bits per sample.
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + data.Length);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        bw.Write(Rate); bw.Write(Rate * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data")); bw.Write(data.Length); bw.Write(data); bw.Flush();
        return ms.ToArray();
    }

    private static byte[] Get(string name)
    {
        lock (Lock)
        {
            if (Cache.TryGetValue(name, out var c)) return c;
            byte[] bytes = null;
            try
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".wav");
                if (File.Exists(file)) bytes = File.ReadAllBytes(file);
            }
            catch { }
            if (bytes == null && Jingles.TryGetValue(name, out var notes)) bytes = Wav(notes);
            // The result is cached even when it is null, so an unknown name, or a .wav file added
            // later, is not looked up again during this run.
            return Cache[name] = bytes;
        }
    }

    public static void Play(string name)
    {
        if (!Enabled) return;
        try { var b = Get(name); if (b == null) return; new SoundPlayer(new MemoryStream(b)).Play(); } catch { }
    }

    /// <summary>Play a sound and wait up to maxMs (for one-shot notifications, so the app can exit cleanly). No-op if Disabled.</summary>
    public static void PlaySync(string name, int maxMs)
    {
        if (!Enabled) return;
        try
        {
            var b = Get(name); if (b == null) return;
            var sp = new SoundPlayer(new MemoryStream(b));
            // Playback runs on a background thread and the caller waits at most maxMs. A longer
            // sound keeps playing without holding the process open.
            var th = new Thread(() => { try { sp.PlaySync(); } catch { } }) { IsBackground = true };
            th.Start(); th.Join(maxMs);
        }
        catch { }
    }
}
