namespace SmartClone.Hex;

using System;
using System.IO;

/// <summary>Random-access bytes the hex tools read: a file, a buffer or an open document.</summary>
public interface IByteSource
{
    long Length { get; }

    /// <summary>Reads up to <paramref name="count"/> bytes at <paramref name="offset"/>; returns how many were read.</summary>
    int Read(long offset, byte[] buffer, int count);
}

/// <summary>An in-memory buffer as a byte source.</summary>
public sealed class ArraySource : IByteSource
{
    readonly byte[] _data;
    public ArraySource(byte[] data) { _data = data ?? Array.Empty<byte>(); }
    public long Length => _data.Length;

    public int Read(long offset, byte[] buffer, int count)
    {
        if (offset < 0 || offset >= _data.Length) return 0;
        int n = (int)Math.Min(count, _data.Length - offset);
        Buffer.BlockCopy(_data, (int)offset, buffer, 0, n);
        return n;
    }
}

/// <summary>A file on disk, read in place (never loaded whole).</summary>
public sealed class FileSource : IByteSource, IDisposable
{
    readonly FileStream _fs;
    public FileSource(string path)
    {
        _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }
    public long Length => _fs.Length;

    public int Read(long offset, byte[] buffer, int count)
    {
        if (offset < 0 || offset >= _fs.Length) return 0;
        _fs.Position = offset;
        int got = 0;
        while (got < count)
        {
            int n = _fs.Read(buffer, got, count - got);
            if (n <= 0) break;
            got += n;
        }
        return got;
    }

    public void Dispose() => _fs.Dispose();
}

public static class Src
{
    /// <summary>Reads <paramref name="len"/> bytes at <paramref name="off"/>, or what is left before the end.</summary>
    public static byte[] Read(IByteSource s, long off, int len)
    {
        var buf = new byte[Math.Max(0, len)];
        int n = s.Read(off, buf, buf.Length);
        if (n == buf.Length) return buf;
        var r = new byte[Math.Max(0, n)];
        Buffer.BlockCopy(buf, 0, r, 0, r.Length);
        return r;
    }
}
