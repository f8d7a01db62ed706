/*
 * Presents an ordered list of files as one seekable stream whose length is the sum of their sizes
 * at open time. The constructor opens every piece and records where it starts in the combined
 * space. Read and Write map the shared position to a piece through Piece and loop across piece
 * boundaries. The length can never change after opening.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SmartClone.Bin
{
/// <summary>One Stream across several FILES, in order - for a dump split into pieces.
/// Writes through to the right file, and never goes past the total length: the GPT's
/// backup header sits in the dump's last sector, and a write past that is refused
/// rather than growing the last file out of shape.</summary>
public sealed class SpanStream : Stream
{
    readonly FileStream[] _f;
    /// <summary>
    /// Combined offset of each piece's first byte, in ascending order, which is what the binary
    /// search in Piece relies on.
    /// </summary>
    readonly long[] _start;
    readonly long _len;
    readonly bool _write;
    long _pos;

    public SpanStream(IReadOnlyList<string> files, bool write)
    {
        _write = write;
        _f = new FileStream[files.Count];
        _start = new long[files.Count];
        try
        {
            long t = 0;
            for (int i = 0; i < files.Count; i++)
            {
                // Write mode shares only reading with others, while read mode also lets other
                // writers keep the files open.
                _f[i] = new FileStream(files[i], FileMode.Open,
                    write ? FileAccess.ReadWrite : FileAccess.Read,
                    write ? FileShare.Read : FileShare.ReadWrite, 64 << 10);
                _start[i] = t;
                t += _f[i].Length;
            }
            _len = t;
        }
        catch
        {
            // Closes the pieces already opened when a later one fails, so no handle leaks before
            // the rethrow.
            foreach (FileStream f in _f)
            {
                if (f != null)
                {
                    f.Dispose();
                }
            }
            throw;
        }
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return true; } }
    public override bool CanWrite { get { return _write; } }
    public override long Length { get { return _len; } }
    public override long Position
    {
        get { return _pos; }
        set
        {
            if (value < 0)
            {
                throw new IOException("Negative position.");
            }
            _pos = value;
        }
    }

    /// <summary>
    /// A miss returns the complement of the insertion point, and one less is the piece holding pos.
    /// The loop then steps past empty pieces: with starts {0,100,100} and piece 1 empty, pos 100
    /// lands in piece 2.
    /// </summary>
    int Piece(long pos)
    {
        int i = Array.BinarySearch(_start, pos);
        if (i < 0)
        {
            i = ~i - 1;
        }
        while (i < _f.Length - 1 && pos >= _start[i] + _f[i].Length)
        {
            i++;
        }
        return Math.Max(0, i);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int got = 0;
        while (got < count && _pos < _len)
        {
            int i = Piece(_pos);
            long local = _pos - _start[i];
            // Reads no further than the current piece ends, so the next loop pass continues in the
            // following file.
            int take = (int)Math.Min(count - got, _f[i].Length - local);
            if (take <= 0)
            {
                break;
            }
            _f[i].Position = local;
            int n = _f[i].Read(buffer, offset + got, take);
            if (n <= 0)
            {
                break;
            }
            got += n;
            _pos += n;
        }
        return got;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!_write)
        {
            throw new NotSupportedException("Opened read-only.");
        }
        // The whole write is checked before any byte goes out, so a write that would run past the
        // end leaves every file unchanged.
        if (_pos + count > _len)
        {
            throw new IOException("Write past the end of the dump (" + _len + " bytes).");
        }
        int done = 0;
        while (done < count)
        {
            int i = Piece(_pos);
            long local = _pos - _start[i];
            int take = (int)Math.Min(count - done, _f[i].Length - local);
            _f[i].Position = local;
            _f[i].Write(buffer, offset + done, take);
            done += take;
            _pos += take;
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Position = origin == SeekOrigin.Current ? _pos + offset
                 : origin == SeekOrigin.Begin ? offset : _len + offset;
        return _pos;
    }

    public override void Flush()
    {
        foreach (FileStream f in _f)
        {
            // In write mode, Flush(true) also pushes each file's data through to the disk.
            f.Flush(_write);
        }
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException("The pieces keep their size.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (FileStream f in _f)
            {
                f.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}
}
