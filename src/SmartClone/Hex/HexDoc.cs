namespace SmartClone.Hex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// One open hex-editor document. Small files live in memory (insert/delete available); large files
/// are read in place and edited overwrite-only through patches written on Save. Every edit goes to an
/// undo/redo journal. Bookmarks and notes are kept in a sidecar file beside the document.
/// </summary>
public sealed class HexDoc : IByteSource, IDisposable
{
    const long RamLimit = 64L << 20;

    sealed class Edit { public char Kind; public long Off; public byte[] Old, New; }   // 's'et, 'i'nsert, 'd'elete

    List<byte> _ram;
    FileSource _file;
    readonly List<KeyValuePair<long, byte[]>> _patches = new List<KeyValuePair<long, byte[]>>();
    readonly List<Edit> _undo = new List<Edit>(), _redo = new List<Edit>();

    public string Name { get; private set; }
    public string FilePath { get; private set; }
    public bool Dirty { get; private set; }
    public bool IsRam => _ram != null;
    public bool InsertMode;
    public long Cursor;
    public long SelA = -1, SelB = -1;
    public List<KeyValuePair<long, string>> Bookmarks { get; } = new List<KeyValuePair<long, string>>();
    public Dictionary<long, string> Notes { get; } = new Dictionary<long, string>();

    public static HexDoc Open(string path)
    {
        var d = new HexDoc { Name = Path.GetFileName(path), FilePath = path };
        if (new FileInfo(path).Length <= RamLimit) d._ram = new List<byte>(File.ReadAllBytes(path));
        else d._file = new FileSource(path);
        if (File.Exists(d.SidecarPath))
        {
            var o = (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(d.SidecarPath));
            foreach (List<object> b in (List<object>)o["bookmarks"]) d.Bookmarks.Add(new KeyValuePair<long, string>((long)(double)b[0], (string)b[1]));
            foreach (List<object> n in (List<object>)o["notes"]) d.Notes[(long)(double)n[0]] = (string)n[1];
        }
        return d;
    }

    public static HexDoc FromBytes(byte[] data, string name) => new HexDoc { Name = name, _ram = new List<byte>(data) };

    public long Length => _ram?.Count ?? _file.Length;

    public int Read(long offset, byte[] buffer, int count)
    {
        if (offset < 0 || offset >= Length) return 0;
        int n = (int)Math.Min(count, Length - offset);
        if (_ram != null) { _ram.CopyTo((int)offset, buffer, 0, n); return n; }
        n = _file.Read(offset, buffer, n);
        foreach (var p in _patches)
        {
            long a = Math.Max(offset, p.Key), b = Math.Min(offset + n, p.Key + p.Value.Length);
            if (a < b) Buffer.BlockCopy(p.Value, (int)(a - p.Key), buffer, (int)(a - offset), (int)(b - a));
        }
        return n;
    }

    /// <summary>The bytes at <paramref name="off"/>, fewer at the end of the document.</summary>
    public byte[] Read(long off, int len) => Src.Read(this, off, len);

    public byte[] ToArray() => _ram.ToArray();

    public bool TrySel(out long a, out long bExclusive)
    {
        a = Math.Min(SelA, SelB);
        bExclusive = Math.Max(SelA, SelB) + 1;
        return SelA >= 0 && SelB >= 0;
    }

    // ---------- editing (journaled) ----------

    /// <summary>Overwrites bytes in place; what would run past the end is dropped.</summary>
    public void SetBytes(long off, byte[] data)
    {
        int n = (int)Math.Min(data.Length, Length - off);
        if (off < 0 || n <= 0) return;
        Do(new Edit { Kind = 's', Off = off, Old = Read(off, n), New = data.Take(n).ToArray() });
    }

    public void Insert(long off, byte[] data)
    {
        if (!IsRam) throw new InvalidOperationException("Large file: overwrite only");
        Do(new Edit { Kind = 'i', Off = Math.Min(off, Length), New = (byte[])data.Clone() });
    }

    public void Delete(long off, long count)
    {
        if (!IsRam) throw new InvalidOperationException("Large file: overwrite only");
        int n = (int)Math.Min(count, Length - off);
        if (off < 0 || n <= 0) return;
        Do(new Edit { Kind = 'd', Off = off, Old = Read(off, n) });
    }

    public bool Undo() => Step(_undo, _redo, true);
    public bool Redo() => Step(_redo, _undo, false);

    void Do(Edit e)
    {
        Apply(e, false);
        _undo.Add(e);
        _redo.Clear();
    }

    bool Step(List<Edit> from, List<Edit> to, bool back)
    {
        if (from.Count == 0) return false;
        var e = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        Apply(e, back);
        to.Add(e);
        Cursor = Math.Max(0, Math.Min(e.Off, Length - 1));
        return true;
    }

    void Apply(Edit e, bool back)
    {
        Dirty = true;
        if (e.Kind == 's')
        {
            var data = back ? e.Old : e.New;
            if (_ram == null) _patches.Add(new KeyValuePair<long, byte[]>(e.Off, data));
            else for (int i = 0; i < data.Length; i++) _ram[(int)e.Off + i] = data[i];
        }
        else if ((e.Kind == 'i') != back) _ram.InsertRange((int)e.Off, e.New ?? e.Old);
        else _ram.RemoveRange((int)e.Off, (e.New ?? e.Old).Length);
    }

    // ---------- files ----------

    /// <summary>Saves to <paramref name="path"/>; a large file saved over itself gets only its patches written.</summary>
    public void Save(string path, Action<long, long> progress)
    {
        if (_ram != null) File.WriteAllBytes(path, _ram.ToArray());
        else if (string.Equals(path, FilePath, StringComparison.OrdinalIgnoreCase))
        {
            using (var w = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                foreach (var p in _patches) { w.Position = p.Key; w.Write(p.Value, 0, p.Value.Length); }
            _patches.Clear();
        }
        else
        {
            using (var w = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[4 << 20];
                for (long pos = 0; pos < Length;)
                {
                    int n = Read(pos, buf, buf.Length);
                    w.Write(buf, 0, n);
                    pos += n;
                    progress?.Invoke(pos, Length);
                }
            }
            _file.Dispose();
            _file = new FileSource(path);
            _patches.Clear();
        }
        FilePath = path;
        Name = Path.GetFileName(path);
        Dirty = false;
    }

    string SidecarPath => FilePath + ".marks.json";

    /// <summary>Writes bookmarks and notes beside the file (removes the sidecar when there are none).</summary>
    public void SaveSidecar()
    {
        if (FilePath == null) return;
        if (Bookmarks.Count == 0 && Notes.Count == 0) { File.Delete(SidecarPath); return; }
        File.WriteAllText(SidecarPath, "{\"bookmarks\": [" + Pairs(Bookmarks) + "], \"notes\": [" + Pairs(Notes) + "]}");
    }

    static string Pairs(IEnumerable<KeyValuePair<long, string>> kv) =>
        string.Join(", ", kv.Select(x => "[" + x.Key + ", " + MiniJson.Str(x.Value) + "]"));

    public void Dispose() => _file?.Dispose();
}
