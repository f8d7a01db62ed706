using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using SmartClone.Firmware;

namespace SmartClone.WebOs;

// A webOS firmware package (.pak), as webOS Studio opens, edits and repacks it.
// Layout (integers little-endian):
//   0      8  magic "WEBOSPAK"
//   8      4  N = length of the model info
//   12     N  TVModelInfo: a UTF-8 JSON object naming the model the package is for
//   12+N   …  the root filesystem: a squashfs image ("hsqs"), built with mksquashfs
//   end-4  4  CRC-32 (IEEE, as zlib) of every byte before it
// Extract unpacks the image with unsquashfs into <work>/squashfs-root; Repack rebuilds it from that
// folder with mksquashfs, keeps the model info, appends a fresh CRC and checks the result.
public class PakImage
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("WEBOSPAK");

    public string SourcePath { get; private set; }
    public JsonObject ModelInfo { get; private set; }
    byte[] _info;
    long _fsOff, _fsLen;

    public static PakImage Open(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[12];
        if (fs.Read(head, 0, 12) != 12 || !head.Take(8).SequenceEqual(Magic))
            throw new PakException(Path.GetFileName(path) + " is not a webOS .pak.");
        long n = BitConverter.ToUInt32(head, 8);
        if (12 + n + 4 + 4 > fs.Length) throw new PakException(Path.GetFileName(path) + " is truncated.");
        var info = new byte[n];
        fs.Read(info, 0, info.Length);
        fs.Position = 0;
        uint calc = Crc(fs, fs.Length - 4), stored = ReadU32(fs);
        if (calc != stored) throw new PakException($"{Path.GetFileName(path)}: CRC mismatch (stored 0x{stored:x8}, calculated 0x{calc:x8}).");
        fs.Position = 12 + n;
        if (ReadU32(fs) != 0x73717368) throw new PakException(Path.GetFileName(path) + " holds no squashfs image.");
        JsonObject mi;
        try { mi = JsonNode.Parse(Encoding.UTF8.GetString(info)) as JsonObject; }
        catch (Exception e) { throw new PakException("Model info unreadable: " + e.Message); }
        if (mi == null) throw new PakException("Model info is not a JSON object.");
        return new PakImage { SourcePath = path, ModelInfo = mi, _info = info, _fsOff = 12 + n, _fsLen = fs.Length - 16 - n };
    }

    /// <summary>Unpacks the squashfs image into work/squashfs-root and returns that folder.</summary>
    public string Extract(string work, string unsquashfs, Action<string> log)
    {
        if (string.IsNullOrEmpty(unsquashfs)) throw new PakException("unsquashfs not found (Settings).");
        string img = Path.Combine(Directory.CreateDirectory(work).FullName, "rootfs.sqfs"), root = Path.Combine(work, "squashfs-root");
        using (var src = File.OpenRead(SourcePath))
        using (var dst = File.Create(img))
        {
            src.Position = _fsOff;
            var buf = new byte[1 << 20];
            for (long left = _fsLen; left > 0;)
            {
                int r = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (r <= 0) throw new PakException("Unexpected end of file.");
                dst.Write(buf, 0, r);
                left -= r;
            }
        }
        log("Extracting squashfs (" + _fsLen + " bytes)…");
        Run(unsquashfs, $"-no-xattrs -d \"{root}\" \"{img}\"", log);
        File.Delete(img);
        log("Extracted to " + root);
        return root;
    }

    public RepackResult Repack(string root, string outPath, string mksquashfs, string unsquashfs, Action<string> log)
    {
        if (string.IsNullOrEmpty(mksquashfs)) throw new PakException("mksquashfs not found (Settings).");
        string img = outPath + ".sqfs.tmp";
        try
        {
            log("Building squashfs…");
            Run(mksquashfs, $"\"{root}\" \"{img}\" -noappend -all-root -no-xattrs -no-progress", log);
            using (var o = File.Create(outPath))
            {
                o.Write(Magic, 0, Magic.Length);
                o.Write(BitConverter.GetBytes((uint)_info.Length), 0, 4);
                o.Write(_info, 0, _info.Length);
                using (var s = File.OpenRead(img)) s.CopyTo(o);
                o.Position = 0;
                uint crc = Crc(o, o.Length);
                o.Write(BitConverter.GetBytes(crc), 0, 4);
            }
        }
        finally { File.Delete(img); }

        var res = new RepackResult { OutSize = new FileInfo(outPath).Length };
        using (var fs = File.OpenRead(outPath))
        {
            res.CrcCalc = Crc(fs, fs.Length - 4);
            res.CrcOk = res.CrcCalc == ReadU32(fs);
        }
        if (!string.IsNullOrEmpty(unsquashfs))
        {
            var tmp = Directory.CreateTempSubdirectory("ediowebos_chk_").FullName;
            try { Open(outPath).Extract(tmp, unsquashfs, _ => { }); res.Mounts = true; }
            catch (Exception e) { log("Re-extract failed: " + e.Message); res.Mounts = false; }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }
        return res;
    }

    /// <summary>The configured tool if it exists, else the first match on PATH, else "".</summary>
    public static string TryFindTool(string name, string settingValue)
    {
        if (!string.IsNullOrEmpty(settingValue) && File.Exists(settingValue)) return settingValue;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (var f in new[] { name, name + ".exe" })
            {
                try { if (dir.Length > 0 && File.Exists(Path.Combine(dir, f))) return Path.Combine(dir, f); }
                catch (ArgumentException) { }
            }
        return "";
    }

    static void Run(string exe, string args, Action<string> log)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new PakException($"{Path.GetFileName(exe)} failed ({p.ExitCode}): {(err.Result + output).Trim()}");
        foreach (var l in output.Split('\n').Where(l => l.Trim().Length > 0).Take(8)) log(l.TrimEnd());
    }

    static uint Crc(Stream s, long len)
    {
        var buf = new byte[1 << 20];
        uint crc = 0;
        for (long left = len; left > 0;)
        {
            int r = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (r <= 0) throw new PakException("Unexpected end of file.");
            crc = FwLock.Crc32(buf, 0, r, crc);
            left -= r;
        }
        return crc;
    }

    static uint ReadU32(Stream s)
    {
        var b = new byte[4];
        if (s.Read(b, 0, 4) != 4) throw new PakException("Unexpected end of file.");
        return BitConverter.ToUInt32(b, 0);
    }
}

public class RepackResult
{
    public long OutSize;
    public bool CrcOk;
    public uint CrcCalc;
    public bool? Mounts;
}

public class PakException : Exception
{
    public PakException(string message) : base(message) { }
}

/// <summary>Finds files in an extracted firmware tree.</summary>
public static class PakFiles
{
    public static string Find(string root, string rel)
    {
        var f = Path.Combine(root, rel);
        return File.Exists(f) ? f : null;
    }

    /// <summary>The ESN key file (esnKeyVerification*.json) wherever the firmware keeps it.</summary>
    public static string FindEsn(string root) =>
        Directory.EnumerateFiles(root, "esnKeyVerification*.json", SearchOption.AllDirectories).FirstOrDefault();
}
