using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SmartClone.Protocol;

/// <summary>Moves partition data over the board's U-Boot console through the programmer's UART bridge:
/// a read loads the partition into board RAM with the given command and reads it back as an
/// <c>md.b</c> dump; a write uploads with YMODEM after <c>loady</c> and then runs the write command.</summary>
public class UartXfer
{
    const byte SOH = 1, STX = 2, EOT = 4, ACK = 6, NAK = 0x15, CAN = 0x18;
    static readonly Regex DumpLine = new Regex(@"^([0-9a-fA-F]{8}):((?: [0-9a-fA-F]{2}){1,16})");

    readonly CdcProgrammer _p;
    readonly List<byte> _in = new List<byte>();
    public Action<string> Log;
    public Action<int> Progress;

    public UartXfer(CdcProgrammer p) { _p = p; }

    public byte[] ReadPartition(string cmd, long ram, int len)
    {
        Log?.Invoke("Loading into board RAM…");
        string answer = Command(cmd, 60000);
        if (Failed(answer)) throw new IOException("board answered: " + LastLine(answer));
        var data = new byte[len];
        int got = 0, pct = -1;
        Send($"md.b 0x{ram:x} 0x{len:x}");
        string pending = "";
        var idle = Stopwatch.StartNew();
        while (true)
        {
            if (!Pull()) { if (idle.ElapsedMilliseconds > 10000) throw new IOException("the board stopped answering"); continue; }
            idle.Restart();
            pending += TakeText();
            int nl;
            while ((nl = pending.IndexOf('\n')) >= 0)
            {
                var m = DumpLine.Match(pending.Substring(0, nl).Trim());
                pending = pending.Substring(nl + 1);
                if (!m.Success) continue;
                long off = Convert.ToInt64(m.Groups[1].Value, 16) - ram;
                foreach (var hex in m.Groups[2].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (off >= 0 && off < len) data[off++] = Convert.ToByte(hex, 16); else off++;
                got = (int)Math.Max(got, Math.Min(off, len));
                if (got * 100L / len != pct) Progress?.Invoke(pct = (int)(got * 100L / len));
            }
            if (!DumpLine.IsMatch(pending) && UartDetect.IsBootloaderPrompt(pending)) break;
        }
        if (got < len) throw new IOException($"dump stopped at {got} of {len} bytes");
        return data;
    }

    public bool WritePartition(string loadCmd, byte[] data, string fileName, string writeCmd)
    {
        Drain();
        Send(loadCmd);
        string ready = Until(s => s.Contains("ymodem") && s.IndexOf('\n', s.IndexOf("ymodem")) > 0 || AtPrompt(s), 10000);
        if (!ready.Contains("ymodem")) { Log?.Invoke("loady refused: " + LastLine(ready)); return false; }
        if (Wait(20000) != 'C') return false;
        var head = new byte[128];
        var name = Encoding.ASCII.GetBytes(fileName + "\0" + data.Length + "\0");
        Buffer.BlockCopy(name, 0, head, 0, Math.Min(name.Length, 128));
        if (!Block(SOH, 0, head) || Wait(5000) != 'C') return false;
        int blocks = (data.Length + 1023) / 1024;
        for (int i = 0; i < blocks; i++)
        {
            var b = new byte[1024];
            for (int k = 0; k < b.Length; k++) b[k] = 0x1A;
            Buffer.BlockCopy(data, i * 1024, b, 0, Math.Min(1024, data.Length - i * 1024));
            if (!Block(STX, (byte)(i + 1), b)) { Log?.Invoke($"upload stopped at block {i + 1}"); return false; }
            Progress?.Invoke((i + 1) * 100 / blocks);
        }
        int r = NAK;
        for (int t = 0; t < 5 && r != ACK; t++) { _p.UartTx(new[] { EOT }); r = Wait(5000); }
        if (r != ACK || Wait(5000) != 'C' || !Block(SOH, 0, new byte[128])) return false;
        string total = Until(AtPrompt, 10000);
        if (!total.Contains("= " + data.Length + " Bytes")) { Log?.Invoke("upload size not confirmed: " + LastLine(total)); return false; }
        Log?.Invoke("Writing on the board…");
        string answer = Command(writeCmd, 120000);
        if (Failed(answer)) { Log?.Invoke("write failed: " + LastLine(answer)); return false; }
        return true;
    }

    // One YMODEM block, resent on NAK.
    bool Block(byte kind, byte seq, byte[] payload)
    {
        var f = new byte[3 + payload.Length + 2];
        f[0] = kind; f[1] = seq; f[2] = (byte)~seq;
        Buffer.BlockCopy(payload, 0, f, 3, payload.Length);
        int crc = Crc16(payload);
        f[f.Length - 2] = (byte)(crc >> 8); f[f.Length - 1] = (byte)crc;
        for (int t = 0; t < 10; t++)
        {
            if (!_p.UartTx(f)) return false;
            int r = Wait(5000);
            if (r == ACK) return true;
            if (r == CAN || r < 0) return false;
        }
        return false;
    }

    static int Crc16(byte[] d)
    {
        int crc = 0;
        foreach (byte b in d)
        {
            crc ^= b << 8;
            for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    // Next ACK / NAK / CAN / 'C' from the receiver, -1 on timeout.
    int Wait(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            int i = _in.FindIndex(b => b == ACK || b == NAK || b == CAN || b == 'C');
            if (i >= 0) { int r = _in[i]; _in.RemoveRange(0, i + 1); return r; }
            _in.Clear();
            Pull();
        }
        return -1;
    }

    bool Pull()
    {
        if (!_p.LinkAlive) throw new IOException("programmer link lost");
        var b = _p.UartReadFramesFast(24);
        _in.AddRange(b);
        return b.Length > 0;
    }

    string TakeText() { var s = Encoding.Latin1.GetString(_in.ToArray()); _in.Clear(); return s; }

    void Drain() { while (Pull()) { } _in.Clear(); }

    void Send(string cmd) => _p.UartTx(Encoding.ASCII.GetBytes(cmd + "\r"));

    string Command(string cmd, int ms) { Drain(); Send(cmd); return Until(AtPrompt, ms); }

    // Console text until done(text) holds; throws when the board stays silent for ms.
    string Until(Func<string, bool> done, int ms)
    {
        var sb = new StringBuilder(TakeText());
        var idle = Stopwatch.StartNew();
        while (!done(sb.ToString()))
        {
            if (Pull()) { idle.Restart(); sb.Append(TakeText()); }
            else if (idle.ElapsedMilliseconds > ms) throw new IOException("no prompt from the board — is it at the U-Boot console?");
        }
        return sb.ToString();
    }

    static bool AtPrompt(string s) { int nl = s.LastIndexOf('\n'); return nl >= 0 && UartDetect.IsBootloaderPrompt(s.Substring(nl + 1)); }

    static bool Failed(string s) => UartDetect.HasAny(s, UartDetect.RejectKeywords) || s.Contains("ERROR") || s.Contains("out of range");

    static string LastLine(string s)
    {
        var lines = s.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return lines.Length > 1 ? lines[lines.Length - 2].Trim() : s.Trim();
    }
}
