/*
 * Drives a device-programmer over a serial link with framed commands: each request is a command
 * byte, a 16-bit big-endian payload length, the payload and an XOR checksum, and each reply adds a
 * status byte after the command byte. Connect opens a SerialLink, pings it and reads the device
 * info. Most later requests go through Cmd, which holds _lock and calls Transact for one
 * write-then-read exchange. EEPROM, SPI flash and eMMC methods split transfers into chunks with
 * retries and smaller fallback sizes, resetting the shared _cancel flag at the start and checking
 * it between chunks. The UART and IR readers instead parse frames the device sends on its own, and
 * the UART reader keeps an unfinished frame between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Threading;

namespace SmartClone.Protocol;

/// <summary>Command/reply client for the programmer on a serial (CDC) link.</summary>
public class CdcProgrammer
{
    public const byte STATUS_OK = 0;
    public const byte STATUS_NOT_SUPPORTED = 3;
    public const byte CMD_PING = 1;
    public const byte CMD_GET_DEVICE_INFO = 3;
    public const byte CMD_ENTER_MSC = 7;
    public const byte CMD_I2C_DETECT = 16;
    public const byte CMD_I2C_READ_BLOCK = 20;
    public const byte CMD_I2C_WRITE_BLOCK = 21;
    public const byte CMD_I2C_EEPROM_ERASE = 25;
    public const byte CMD_I2C_SET_CHIP_SIZE = 26;
    public const byte CMD_I2C_DETECT_MODE = 27;
    public const byte CMD_UART_START = 96;
    public const byte CMD_UART_STOP = 97;
    public const byte CMD_UART_SET_BAUD = 98;
    public const byte CMD_UART_DATA = 99;
    public const byte CMD_UART_TX = 100;
    public const byte CMD_IR_START = 112;
    public const byte CMD_IR_STOP = 113;
    public const byte CMD_IR_DATA = 114;
    public const byte CMD_IR_SEND = 115;
    public const byte CMD_EMMC_DETECT = 144;
    public const byte CMD_EMMC_INFO = 145;
    public const byte CMD_EMMC_SET_PART = 146;
    public const byte CMD_EMMC_READ = 147;
    public const byte CMD_EMMC_WRITE = 148;
    public const byte CMD_EMMC_SET_WIDTH = 149;
    public const int EMMC_PART_USER = 0;
    public const int EMMC_PART_BOOT1 = 1;
    public const int EMMC_PART_BOOT2 = 2;
    public const int EMMC_PART_RPMB = 3;
    public const byte CMD_SPI_READ_ID = 33;
    public const byte CMD_SPI_READ_BLOCK = 34;
    public const byte CMD_SPI_WRITE_BLOCK = 35;
    public const byte CMD_SPI_ERASE_SECTOR = 36;
    public const byte CMD_SPI_ERASE_CHIP = 39;

    public const long EepromMaxSize = 32768L;

    private ILink _ser;
    /// <summary>
    /// Volatile so that a Cancel call from another thread is seen by the transfer loop checking it
    /// in CheckCancel.
    /// </summary>
    private volatile bool _cancel;
    /// <summary>
    /// When set, ProbeFlashChunk returns the cached _flashReadChunk without probing again;
    /// ConnectLink clears it on each new connection.
    /// </summary>
    private bool _flashChunkLocked;
    private readonly object _lock = new object();
    /// <summary>
    /// Starts at 4096 and becomes the probed size; FlashReadAll lowers it to 256 after a failed
    /// read.
    /// </summary>
    private int _flashReadChunk = 4096;
    /// <summary>
    /// Drops to 256 after a failed block write in FlashProgram and stays there for later calls on
    /// this instance.
    /// </summary>
    private int _flashWriteBlock = 512;
    /// <summary>
    /// Trailing bytes of an unfinished frame from the previous UartReadFramesFast call, joined in
    /// front of the next read so the frame can be completed.
    /// </summary>
    private byte[] _uartFrag = new byte[0];

    /// <summary>
    /// Diagnostic counters: UartStart zeroes them and UartReadFramesFast updates them.
    /// </summary>
    public long UartRawIn;
    public long UartDataFrames;
    public long UartOtherFrames;
    public byte UartLastOtherCmd;

    public string DevName = "";
    public string DevVersion = "";
    public string DevSerial = "";

    /// <summary>
    /// Maps the manufacturer ID byte of the eMMC info reply to the display name used by
    /// EmmcGetInfo; several IDs share a name and any other ID becomes "Unknown mfr".
    /// </summary>
    private static readonly Dictionary<int, string> EmmcMfg = new Dictionary<int, string>
    {
        { 17, "Toshiba/Kioxia" },
        { 19, "Micron" },
        { 21, "Samsung" },
        { 44, "Micron" },
        { 69, "SanDisk" },
        { 112, "Kingston" },
        { 136, "Foresee" },
        { 144, "SK Hynix" },
        { 254, "Micron" },
    };

    public bool Connected { get; private set; }

    public string PortName { get; private set; }

    /// <summary>
    /// A SerialLink must also report Alive; any other ILink only has to be non-null while
    /// Connected.
    /// </summary>
    public bool LinkAlive
    {
        get
        {
            if (_ser is SerialLink serial)
                return Connected && serial.Alive;
            return Connected && _ser != null;
        }
    }

    /// <summary>
    /// Raised by UartTx after the frame is written and the lock released; exceptions thrown by
    /// handlers are swallowed.
    /// </summary>
    public event Action<byte[]> UartTxSent;

    /// <summary>
    /// Merges the OS port names with WMI PnP entries whose Name contains "(COM", so ports named
    /// only by WMI are listed too and each port gets a readable description.
    /// </summary>
    public static List<PortEntry> GetPorts()
    {
        var names = new List<string>(SerialPort.GetPortNames());
        var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementBaseObject entry in searcher.Get())
            {
                string name = Convert.ToString(entry["Name"]) ?? "";
                string pnpId = Convert.ToString(entry["PNPDeviceID"]) ?? "";
                // For a Name of "USB Serial Device (COM5)" the text between the last "(COM" and
                // the next ")" gives port "COM5", and the text before it gives description "USB
                // Serial Device".
                int open = name.LastIndexOf("(COM", StringComparison.Ordinal);
                int close = open >= 0 ? name.IndexOf(')', open) : -1;
                if (open >= 0 && close >= 0)
                {
                    string port = name.Substring(open + 1, close - open - 1);
                    string description = name.Substring(0, open).Trim();
                    // Entries whose PnP ID contains the VID_0483 token get an "STM " prefix unless
                    // the description already has "STM" in it.
                    if (pnpId.ToUpperInvariant().Contains("VID_0483") && !description.ToUpperInvariant().Contains("STM"))
                        description = "STM " + description;
                    descriptions[port] = description;
                    if (!names.Contains(port))
                        names.Add(port);
                }
            }
        }
        catch
        {
        }

        // If the WMI query throws, the empty catch keeps whatever descriptions were gathered, and
        // any port still without one is labelled "Serial Port".
        names.Sort(ComparePorts);
        var result = new List<PortEntry>();
        foreach (string port in names)
        {
            if (!descriptions.TryGetValue(port, out var description))
                description = "Serial Port";
            result.Add(new PortEntry { Port = port, Description = description });
        }
        return result;
    }

    /// <summary>
    /// Two "COMn" names compare by their number, so COM2 sorts before COM10; anything else, such as
    /// "COM3" against "COMX", falls back to ordinal order.
    /// </summary>
    private static int ComparePorts(string x, string y)
    {
        if (x.StartsWith("COM") && y.StartsWith("COM")
            && int.TryParse(x.Substring(3), out int nx) && int.TryParse(y.Substring(3), out int ny))
            return nx.CompareTo(ny);
        return string.CompareOrdinal(x, y);
    }

    public static bool PortPresent(string port)
    {
        if (string.IsNullOrEmpty(port))
            return false;
        foreach (string name in SerialPort.GetPortNames())
        {
            if (string.Equals(name, port, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Closes any current link, then tries to open the port twice with a 500 ms pause after a
    /// failure. Returns null on success, otherwise the last error message.
    /// </summary>
    public string Connect(string port)
    {
        Disconnect();
        string error = "Could not open port";
        ILink link = null;
        for (int attempt = 0; attempt < 2 && link == null; attempt++)
        {
            try
            {
                link = new SerialLink(port);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                link = null;
                Thread.Sleep(500);
            }
        }
        if (link == null)
            return error;
        return ConnectLink(link, port);
    }

    /// <summary>
    /// Returns null on success or an error text. Cmd only needs _ser to be set, so the ping works
    /// before Connected is true. A failed ping closes the link and leaves Connected false.
    /// </summary>
    public string ConnectLink(ILink link, string port)
    {
        _ser = link;
        try
        {
            // Waits 300 ms and discards pending input so bytes left from before the open are not
            // read as the ping reply.
            Thread.Sleep(300);
            _ser.Discard();
            // Resets the flash read-chunk probe, because the size found for a previous link may
            // not suit this one.
            _flashReadChunk = 4096;
            _flashChunkLocked = false;
            Reply ping = Cmd(CMD_PING, null, 5000, true);
            if (ping == null || !ping.Ok)
            {
                CloseSer();
                return "Not a Smart Clone programmer (no valid response on this port).";
            }
            Connected = true;
            PortName = port;
            Reply info = Cmd(CMD_GET_DEVICE_INFO, null, 5000, true);
            DevName = DevVersion = DevSerial = "";
            bool recognized = true;
            // Info layout: bytes 0-2 are the version (1,2,3 gives "1.2.3"), bytes 4-19 the name
            // and bytes 20-35 the serial, read only when the reply has at least 36 bytes.
            if (info != null && info.Ok && info.Data.Length >= 20)
            {
                byte[] data = info.Data;
                DevVersion = data[0] + "." + data[1] + "." + data[2];
                DevName = Ascii(data, 4, 16);
                if (data.Length >= 36)
                    DevSerial = Ascii(data, 20, 16).Trim();
                string upper = DevName.ToUpperInvariant();
                // A missing, failed or short info reply, or an empty name, still counts as
                // recognized; only a non-empty name without any of the four substrings is
                // rejected.
                recognized = DevName.Length == 0 || upper.Contains("SMART") || upper.Contains("CLONE")
                    || upper.Contains("EDIO") || upper.Contains("JALDATEC");
            }
            if (!recognized)
            {
                string reported = DevName;
                Disconnect();
                return "Connected device is not a Smart Clone programmer (reports '" + reported + "').";
            }
            return null;
        }
        catch (Exception ex)
        {
            Disconnect();
            return ex.Message;
        }
    }

    /// <summary>
    /// Takes at most len bytes from off, stopping at the first zero byte or the array end, and
    /// decodes them as UTF-8.
    /// </summary>
    private static string Ascii(byte[] d, int off, int len)
    {
        int end = off;
        while (end < off + len && end < d.Length && d[end] != 0)
            end++;
        return Encoding.UTF8.GetString(d, off, end - off);
    }

    /// <summary>
    /// Errors from Dispose are ignored, and _ser is nulled in every case so later Cmd calls return
    /// null.
    /// </summary>
    private void CloseSer()
    {
        try
        {
            _ser?.Dispose();
        }
        catch
        {
        }
        _ser = null;
    }

    /// <summary>
    /// Takes _lock, so it waits for a transaction in progress to finish. The 200 ms pause happens
    /// only when a link was open and runs while the lock is held.
    /// </summary>
    public void Disconnect()
    {
        lock (_lock)
        {
            bool wasOpen = _ser != null;
            CloseSer();
            Connected = false;
            PortName = null;
            if (wasOpen)
                Thread.Sleep(200);
        }
    }

    public void Cancel()
    {
        _cancel = true;
    }

    public void ResetCancel()
    {
        _cancel = false;
    }

    /// <summary>
    /// The flag is cleared before throwing, so the next operation does not start out cancelled.
    /// </summary>
    private void CheckCancel()
    {
        if (_cancel)
        {
            _cancel = false;
            throw new CancelledException();
        }
    }

    /// <summary>
    /// XOR of a byte range. It builds request checksums and checks reply checksums.
    /// </summary>
    private static byte Xor(byte[] b, int off, int len)
    {
        byte x = 0;
        for (int i = off; i < off + len; i++)
            x ^= b[i];
        return x;
    }

    /// <summary>
    /// Keeps reading until n bytes arrive or the shared deadline passes, handing each read the time
    /// still left. It returns the count actually read, which callers compare with n. Subtracting
    /// TickCount values keeps the arithmetic correct when the counter wraps.
    /// </summary>
    private int ReadExact(byte[] buf, int n, int timeoutMs)
    {
        int got = 0;
        int deadline = Environment.TickCount + timeoutMs;
        while (got < n)
        {
            int left = deadline - Environment.TickCount;
            if (left <= 0)
                break;
            int read = _ser.Read(buf, got, n - got, left);
            if (read <= 0)
                break;
            got += read;
        }
        return got;
    }

    /// <summary>
    /// A null payload becomes empty. Returns null when no link is open and on any timeout,
    /// checksum, mismatch or exception in Transact; callers treat null as failure.
    /// </summary>
    public Reply Cmd(byte cmd, byte[] data = null, int timeoutMs = 5000, bool resetInput = true)
    {
        data ??= new byte[0];
        lock (_lock)
        {
            if (_ser == null)
                return null;
            return Transact(cmd, data, timeoutMs, resetInput);
        }
    }

    /// <summary>
    /// stillIdle is checked after the lock is taken; if it returns false, Probe returns true
    /// without sending a ping.
    /// </summary>
    public bool Probe(int timeoutMs, Func<bool> stillIdle)
    {
        lock (_lock)
        {
            if (stillIdle != null && !stillIdle())
                return true;
            if (_ser == null || !Connected)
                return false;
            Reply reply = Transact(CMD_PING, new byte[0], timeoutMs, true);
            return reply != null && reply.Ok && LinkAlive;
        }
    }

    /// <summary>
    /// Request example: CMD_PING with no data is sent as 01 00 00 01, the last byte being the XOR
    /// of the first three.
    /// </summary>
    private Reply Transact(byte cmd, byte[] data, int timeoutMs, bool resetInput)
    {
        try
        {
            byte[] frame = new byte[3 + data.Length + 1];
            frame[0] = cmd;
            frame[1] = (byte)(data.Length >> 8);
            frame[2] = (byte)(data.Length & 255);
            Buffer.BlockCopy(data, 0, frame, 3, data.Length);
            frame[frame.Length - 1] = Xor(frame, 0, frame.Length - 1);
            // Dropping buffered input first ensures the next bytes read are this reply's header
            // and not leftovers from earlier replies or streamed frames.
            if (resetInput)
                _ser.Discard();
            _ser.Write(frame, 0, frame.Length);

            byte[] header = new byte[4];
            if (ReadExact(header, 4, timeoutMs) < 4)
                return null;
            // The header holds command, status and a big-endian length. A payload and then one
            // checksum byte follow; with length zero only the checksum follows. Length 0x0102
            // means reading 259 more bytes.
            int length = header[2] << 8 | header[3];
            int rest = length > 0 ? length + 1 : 1;
            byte[] body = new byte[rest];
            if (ReadExact(body, rest, timeoutMs) < rest)
                return null;
            byte[] payload = new byte[length];
            Buffer.BlockCopy(body, 0, payload, 0, length);
            // The checksum byte must equal the XOR of the four header bytes and the payload.
            if ((byte)(Xor(header, 0, 4) ^ Xor(payload, 0, length)) != body[rest - 1])
                return null;
            // A valid reply for a different command is rejected, not skipped, so the call returns
            // null.
            if (header[0] != cmd)
                return null;
            return new Reply { Cmd = header[0], Status = header[1], Data = payload };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the SPI JEDEC ID first: a known ID is decoded by ChipDb, and an unknown one that is
    /// not all 0x00/0xFF becomes a generic flash entry with size 0. Otherwise the I2C probe gives
    /// an EEPROM entry when its first data byte is 1, and null means neither answered.
    /// </summary>
    public ChipInfo AutoDetect()
    {
        Reply reply = Cmd(CMD_SPI_READ_ID, null, 5000, true);
        if (reply != null && reply.Ok && reply.Data.Length >= 3)
        {
            int mfg = reply.Data[0];
            int type = reply.Data[1];
            int capacity = reply.Data[2];
            ChipInfo known = ChipDb.SpiDecode(mfg, type, capacity);
            if (known != null)
                return known;
            // Each ID byte must be 0x00 or 0xFF for the read to count as no chip; 12 34 56 is not
            // blank and gives Name "SPI(0x123456)" and Jedec 0x123456.
            bool blank = (mfg == 0 || mfg == 255) && (type == 0 || type == 255) && (capacity == 0 || capacity == 255);
            if (!blank)
            {
                return new ChipInfo
                {
                    Type = ChipType.Flash,
                    Name = string.Format("SPI(0x{0:X2}{1:X2}{2:X2})", mfg, type, capacity),
                    Mfg = string.Format("Unknown(0x{0:X2})", mfg),
                    Size = 0L,
                    Jedec = mfg << 16 | type << 8 | capacity,
                    RawJedec = new byte[] { (byte)mfg, (byte)type, (byte)capacity },
                };
            }
        }

        reply = Cmd(CMD_I2C_DETECT, null, 5000, true);
        if (reply != null && reply.Ok && reply.Data.Length != 0 && reply.Data[0] == 1)
            return new ChipInfo { Type = ChipType.Eeprom, Name = "I2C EEPROM", Mfg = "I2C EEPROM", Size = 0L, AddrBytes = 1 };
        return null;
    }

    /// <summary>
    /// The size goes as two big-endian bytes, so 32768 is sent as 80 00.
    /// </summary>
    public bool EepromSetSize(long size)
    {
        if (size <= 0L || size > EepromMaxSize)
            return false;
        Reply reply = Cmd(CMD_I2C_SET_CHIP_SIZE, new byte[] { (byte)(size >> 8), (byte)(size & 255L) }, 5000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// The request holds a 16-bit address and a 16-bit length, both big-endian. Reply data is
    /// returned as it arrives, even if shorter than len; EepromReadAll allows for that.
    /// </summary>
    private byte[] EepromRead(int addr, int len)
    {
        Reply reply = Cmd(CMD_I2C_READ_BLOCK, new byte[] { (byte)(addr >> 8), (byte)addr, (byte)(len >> 8), (byte)len }, 10000, true);
        if (reply == null || !reply.Ok)
            return null;
        return reply.Data;
    }

    private bool EepromWrite(int addr, byte[] src, int off, int len)
    {
        byte[] data = new byte[4 + len];
        data[0] = (byte)(addr >> 8);
        data[1] = (byte)addr;
        data[2] = (byte)(len >> 8);
        data[3] = (byte)len;
        Buffer.BlockCopy(src, off, data, 4, len);
        Reply reply = Cmd(CMD_I2C_WRITE_BLOCK, data, 10000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// Reads in 256-byte requests and advances by the bytes actually returned, capped to what is
    /// still needed. For example, 1000 bytes take requests of 256, 256, 256 and 232. An empty reply
    /// returns null, since pos would never move.
    /// </summary>
    public byte[] EepromReadAll(long size, ProgressFn cb)
    {
        _cancel = false;
        if (size <= 0L || size > EepromMaxSize)
            return null;
        byte[] result = new byte[size];
        int pos = 0;
        while (pos < size)
        {
            CheckCancel();
            int chunk = (int)Math.Min(256L, size - pos);
            byte[] data = EepromRead(pos, chunk);
            if (data == null)
                return null;
            int take = Math.Min(data.Length, (int)(size - pos));
            if (take <= 0)
                return null;
            Buffer.BlockCopy(data, 0, result, pos, take);
            pos += take;
            cb?.Invoke(pos, size);
        }
        return result;
    }

    /// <summary>
    /// Writes 32-byte blocks with an 8 ms pause after each. 100 bytes go as 32, 32, 32 and 4. Any
    /// failed block stops the loop with false.
    /// </summary>
    public bool EepromWriteAll(byte[] data, ProgressFn cb)
    {
        _cancel = false;
        if (data.Length > EepromMaxSize)
            return false;
        for (int pos = 0; pos < data.Length; pos += 32)
        {
            CheckCancel();
            int chunk = Math.Min(32, data.Length - pos);
            if (!EepromWrite(pos, data, pos, chunk))
                return false;
            cb?.Invoke(pos + chunk, data.Length);
            Thread.Sleep(8);
        }
        return true;
    }

    /// <summary>
    /// Tries the device-side erase first, with a 20 s timeout. If it fails or times out, it writes
    /// a buffer of 0xFF bytes through EepromWriteAll, which also resets the cancel flag.
    /// </summary>
    public bool EepromErase(long size, ProgressFn cb)
    {
        if (size <= 0L || size > EepromMaxSize)
            return false;
        Reply reply = Cmd(CMD_I2C_EEPROM_ERASE, new byte[] { (byte)(size >> 8), (byte)(size & 255L) }, 20000, true);
        if (reply != null && reply.Ok)
        {
            cb?.Invoke(size, size);
            return true;
        }
        byte[] blank = new byte[size];
        for (int i = 0; i < blank.Length; i++)
            blank[i] = 255;
        return EepromWriteAll(blank, cb);
    }

    /// <summary>
    /// Sends a 32-bit address and a 16-bit length. The timeout is max(3, len/8000 + 2) seconds:
    /// 16384 bytes give 4048 ms and 4096 bytes give 3000 ms. A reply whose length differs from len
    /// is treated as a failure.
    /// </summary>
    private byte[] FlashRead(long addr, int len, bool resetInput)
    {
        byte[] request = { (byte)(addr >> 24), (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr, (byte)(len >> 8), (byte)len };
        int timeoutMs = (int)(Math.Max(3d, len / 8000d + 2d) * 1000d);
        Reply reply = Cmd(CMD_SPI_READ_BLOCK, request, timeoutMs, resetInput);
        if (reply == null || !reply.Ok || reply.Data.Length != len)
            return null;
        return reply.Data;
    }

    /// <summary>
    /// Reads address 0 at each size from largest to smallest and keeps the first size that returns
    /// all its bytes, until the next ConnectLink. If none works it uses 256. Each failed size costs
    /// up to its timeout.
    /// </summary>
    private int ProbeFlashChunk()
    {
        if (_flashChunkLocked)
            return _flashReadChunk;
        foreach (int size in new[] { 16384, 8192, 4096, 2048, 1024, 512, 256 })
        {
            byte[] data = FlashRead(0L, size, true);
            if (data != null && data.Length == size)
            {
                _flashReadChunk = size;
                _flashChunkLocked = true;
                return size;
            }
        }
        _flashReadChunk = 256;
        _flashChunkLocked = true;
        return 256;
    }

    /// <summary>
    /// Reads with the probed chunk size; 10000 bytes at 4096 go as 4096, 4096 and 1808. A failed
    /// read drops the chunk to 256 for the rest of this read and for later calls, then retries once
    /// at the same address. A second failure returns null.
    /// </summary>
    public byte[] FlashReadAll(long size, ProgressFn cb)
    {
        _cancel = false;
        int chunk = ProbeFlashChunk();
        byte[] result = new byte[size];
        long pos = 0L;
        bool resetInput = true;
        while (pos < size)
        {
            CheckCancel();
            int len = (int)Math.Min(chunk, size - pos);
            byte[] data = FlashRead(pos, len, resetInput);
            // Only the first request and the retry discard pending input; the reads in between
            // leave it alone.
            resetInput = false;
            if (data == null)
            {
                if (chunk > 256)
                {
                    chunk = 256;
                    _flashReadChunk = 256;
                }
                data = FlashRead(pos, (int)Math.Min(chunk, size - pos), true);
                if (data == null)
                    return null;
            }
            Buffer.BlockCopy(data, 0, result, (int)pos, data.Length);
            pos += data.Length;
            cb?.Invoke(pos, size);
        }
        return result;
    }

    /// <summary>
    /// The payload is a 32-bit big-endian address, a 16-bit length and then the data bytes.
    /// </summary>
    private bool FlashWrite(long addr, byte[] src, int off, int len)
    {
        byte[] data = new byte[6 + len];
        data[0] = (byte)(addr >> 24);
        data[1] = (byte)(addr >> 16);
        data[2] = (byte)(addr >> 8);
        data[3] = (byte)addr;
        data[4] = (byte)(len >> 8);
        data[5] = (byte)len;
        Buffer.BlockCopy(src, off, data, 6, len);
        Reply reply = Cmd(CMD_SPI_WRITE_BLOCK, data, 10000, true);
        return reply != null && reply.Ok;
    }

    public bool FlashEraseSector(long addr)
    {
        byte[] data = { (byte)(addr >> 24), (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr };
        Reply reply = Cmd(CMD_SPI_ERASE_SECTOR, data, 5000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// Whole-chip erase gets a 120 s timeout, much longer than the 5 s used for a single sector.
    /// </summary>
    public bool FlashEraseChip()
    {
        Reply reply = Cmd(CMD_SPI_ERASE_CHIP, null, 120000, true);
        return reply != null && reply.Ok;
    }

    private static bool AllFF(byte[] b, int off, int len)
    {
        for (int i = off; i < off + len; i++)
        {
            if (b[i] != 255)
                return false;
        }
        return true;
    }

    /// <summary>
    /// With fullErase, it erases the whole chip and falls back to 4096-byte sector erases if that
    /// fails. Without it, it only erases sectors, so 10000 bytes erase sectors at 0, 4096 and 8192.
    /// Blank blocks are skipped while programming only when fullErase is set.
    /// </summary>
    public bool FlashWriteAll(byte[] data, ProgressFn cb, bool fullErase)
    {
        _cancel = false;
        int total = data.Length;
        if (fullErase)
        {
            CheckCancel();
            if (!FlashEraseChip())
            {
                for (int addr = 0; addr < total; addr += 4096)
                {
                    CheckCancel();
                    if (!FlashEraseSector(addr))
                        return false;
                }
            }
        }
        else
        {
            for (int addr = 0; addr < total; addr += 4096)
            {
                CheckCancel();
                if (!FlashEraseSector(addr))
                    return false;
            }
        }
        return FlashProgram(data, cb, fullErase);
    }

    /// <summary>
    /// Writes from address 0 in _flashWriteBlock-sized blocks, skipping all-0xFF blocks when
    /// blankSkipOk is set but still reporting their progress. A failed write at a size above 256
    /// retries the same position at 256. A failure at 256 returns false.
    /// </summary>
    public bool FlashProgram(byte[] data, ProgressFn cb, bool blankSkipOk)
    {
        _cancel = false;
        int total = data.Length;
        int block = _flashWriteBlock > 0 ? _flashWriteBlock : 512;
        int pos = 0;
        while (pos < total)
        {
            CheckCancel();
            int len = Math.Min(block, total - pos);
            if (blankSkipOk && AllFF(data, pos, len))
            {
                pos += len;
                cb?.Invoke(pos, total);
            }
            else if (!FlashWrite(pos, data, pos, len))
            {
                if (block > 256)
                {
                    block = 256;
                    _flashWriteBlock = 256;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Stores the block size that worked so later calls start with it.
                _flashWriteBlock = block;
                pos += len;
                cb?.Invoke(pos, total);
            }
        }
        return true;
    }

    /// <summary>
    /// Big-endian 32-bit encoding for baud rates: 115200 becomes 00 01 C2 00.
    /// </summary>
    private static byte[] Be32(int v)
    {
        return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    /// <summary>
    /// Clears the saved fragment and the counters so bytes from an earlier session are not parsed
    /// into the new stream.
    /// </summary>
    public bool UartStart(int baud)
    {
        _uartFrag = new byte[0];
        UartRawIn = UartDataFrames = UartOtherFrames = 0L;
        UartLastOtherCmd = 0;
        Reply reply = Cmd(CMD_UART_START, Be32(baud), 3000, true);
        return reply != null && reply.Ok;
    }

    public bool UartStop()
    {
        Reply reply = Cmd(CMD_UART_STOP, null, 3000, true);
        return reply != null && reply.Ok;
    }

    public bool UartSetBaud(int baud)
    {
        Reply reply = Cmd(CMD_UART_SET_BAUD, Be32(baud), 3000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// Writes a CMD_UART_TX frame in the Transact layout but does not discard input or wait for a
    /// reply. Any answer arrives among the streamed frames, where UartReadFramesFast counts it as
    /// another frame.
    /// </summary>
    public bool UartTx(byte[] raw)
    {
        lock (_lock)
        {
            if (_ser == null)
                return false;
            try
            {
                byte[] frame = new byte[4 + raw.Length];
                frame[0] = CMD_UART_TX;
                frame[1] = (byte)(raw.Length >> 8);
                frame[2] = (byte)(raw.Length & 255);
                Buffer.BlockCopy(raw, 0, frame, 3, raw.Length);
                frame[frame.Length - 1] = Xor(frame, 0, frame.Length - 1);
                _ser.Write(frame, 0, frame.Length);
            }
            catch
            {
                return false;
            }
        }

        Action<byte[]> handler = UartTxSent;
        if (handler != null)
        {
            try
            {
                handler(raw);
            }
            catch
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Reads what is buffered, up to 64 KiB, with a 1 ms timeout, or waits up to idleMs when
    /// nothing is buffered. It then adds any bytes that arrived meanwhile and parses frames from
    /// the saved fragment plus the new bytes. Only OK CMD_UART_DATA payloads go to the output.
    /// </summary>
    public byte[] UartReadFramesFast(int idleMs)
    {
        byte[] incoming;
        lock (_lock)
        {
            if (_ser == null)
                return new byte[0];
            try
            {
                int available = _ser.Available;
                // Math.Max gives a one-byte buffer when nothing is available yet, so the blocking
                // read can still receive a byte.
                byte[] buf = new byte[Math.Max(1, Math.Min(available, 65536))];
                int got = _ser.Read(buf, 0, buf.Length, available > 0 ? 1 : idleMs);
                if (got <= 0)
                    return new byte[0];
                int more = _ser.Available;
                if (more > 0)
                {
                    byte[] bigger = new byte[got + more];
                    Buffer.BlockCopy(buf, 0, bigger, 0, got);
                    int extra = _ser.Read(bigger, got, more, 1);
                    got += Math.Max(0, extra);
                    buf = bigger;
                }
                incoming = new byte[got];
                Buffer.BlockCopy(buf, 0, incoming, 0, got);
            }
            catch
            {
                return new byte[0];
            }
        }

        // Parsing runs after the lock is released; _uartFrag and the counters are changed only
        // here and in UartStart.
        UartRawIn += incoming.Length;
        byte[] all = new byte[_uartFrag.Length + incoming.Length];
        Buffer.BlockCopy(_uartFrag, 0, all, 0, _uartFrag.Length);
        Buffer.BlockCopy(incoming, 0, all, _uartFrag.Length, incoming.Length);

        var output = new MemoryStream();
        int pos = 0;
        int end = all.Length;
        while (pos + 4 <= end)
        {
            byte cmd = all[pos];
            byte status = all[pos + 1];
            int length = all[pos + 2] << 8 | all[pos + 3];
            int rest = length > 0 ? length + 1 : 1;
            int next = pos + 4 + rest;
            if (next > end)
                break;
            // On a bad checksum the parser moves on by one byte and looks for a frame start there,
            // so a corrupted or misaligned stream resynchronizes.
            if ((byte)(Xor(all, pos, 4) ^ Xor(all, pos + 4, length)) != all[next - 1])
            {
                pos++;
            }
            else
            {
                if (cmd == CMD_UART_DATA && status == STATUS_OK)
                {
                    output.Write(all, pos + 4, length);
                    UartDataFrames++;
                }
                else
                {
                    UartOtherFrames++;
                    UartLastOtherCmd = cmd;
                }
                pos = next;
            }
        }
        // Keeps whatever could not form a complete frame; three trailing bytes, too few for a
        // header, are carried into the next call.
        _uartFrag = new byte[end - pos];
        Buffer.BlockCopy(all, pos, _uartFrag, 0, end - pos);
        return output.ToArray();
    }

    public bool IrStart()
    {
        Reply reply = Cmd(CMD_IR_START, null, 3000, true);
        return reply != null && reply.Ok;
    }

    public bool IrStop()
    {
        Reply reply = Cmd(CMD_IR_STOP, null, 3000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// Reads one frame the device sends unasked, without sending anything. Returns null on timeout,
    /// bad checksum or exception, and an empty array for a valid frame with another command or a
    /// non-OK status. Such a frame is consumed. The body wait is at least 300 ms.
    /// </summary>
    private byte[] ReadPushed(int idleMs, byte want)
    {
        lock (_lock)
        {
            if (_ser == null)
                return null;
            try
            {
                byte[] header = new byte[4];
                if (ReadExact(header, 4, idleMs) < 4)
                    return null;
                int length = header[2] << 8 | header[3];
                int rest = length > 0 ? length + 1 : 1;
                byte[] body = new byte[rest];
                if (ReadExact(body, rest, Math.Max(idleMs, 300)) < rest)
                    return null;
                if ((byte)(Xor(header, 0, 4) ^ Xor(body, 0, length)) != body[rest - 1])
                    return null;
                if (header[0] != want || header[1] != STATUS_OK)
                    return new byte[0];
                byte[] payload = new byte[length];
                Buffer.BlockCopy(body, 0, payload, 0, length);
                return payload;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The payload is pairs of little-endian 16-bit timings, so 10 02 gives 528; an odd last byte
    /// is ignored. Fewer than two bytes, including the empty result for another frame, gives null.
    /// </summary>
    public int[] ReadIrFrame(int idleMs)
    {
        byte[] data = ReadPushed(idleMs, CMD_IR_DATA);
        if (data == null || data.Length < 2)
            return null;
        int[] timings = new int[data.Length / 2];
        for (int i = 0; i < timings.Length; i++)
            timings[i] = data[2 * i] | data[2 * i + 1] << 8;
        return timings;
    }

    /// <summary>
    /// Payload: carrier in kHz as one byte, timing count as big-endian 16 bits, then each timing
    /// little-endian after clamping, so 70000 becomes 65535 and -5 becomes 0.
    /// </summary>
    public bool IrSend(int[] timings, int carrierKhz = 38)
    {
        if (timings == null || timings.Length == 0)
            return false;
        byte[] data = new byte[3 + timings.Length * 2];
        data[0] = (byte)carrierKhz;
        data[1] = (byte)(timings.Length >> 8);
        data[2] = (byte)timings.Length;
        for (int i = 0; i < timings.Length; i++)
        {
            int value = Math.Max(0, Math.Min(65535, timings[i]));
            data[3 + 2 * i] = (byte)value;
            data[4 + 2 * i] = (byte)(value >> 8);
        }
        Reply reply = Cmd(CMD_IR_SEND, data, 8000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// A missing reply also returns "ok". A failure status other than STATUS_NOT_SUPPORTED returns
    /// "no_sd", and STATUS_NOT_SUPPORTED returns "fail".
    /// </summary>
    public string EnterMassStorage()
    {
        Reply reply = Cmd(CMD_ENTER_MSC, null, 3000, true);
        if (reply == null)
            return "ok";
        if (reply.Ok)
            return "ok";
        if (reply.Status != STATUS_NOT_SUPPORTED)
            return "no_sd";
        return "fail";
    }

    /// <summary>
    /// Supported is null when nothing answered and false on STATUS_NOT_SUPPORTED. Otherwise Present
    /// needs an OK reply whose first byte is 1.
    /// </summary>
    public EmmcProbe EmmcProbeCard()
    {
        Reply reply = Cmd(CMD_EMMC_DETECT, null, 12000, true);
        if (reply == null)
            return new EmmcProbe { Supported = null };
        if (reply.Status == STATUS_NOT_SUPPORTED)
            return new EmmcProbe { Supported = false };
        return new EmmcProbe { Supported = true, Present = reply.Ok && reply.Data.Length != 0 && reply.Data[0] == 1 };
    }

    /// <summary>
    /// Info layout: byte 0 presence, 1 manufacturer ID, 2-6 single-byte fields, 8-11 sector count,
    /// 12-15 boot KB, 16-19 RPMB KB, 20-35 CID as hex. BitConverter reads in machine byte order.
    /// 15269888 sectors give 7818182656 bytes.
    /// </summary>
    public EmmcInfo EmmcGetInfo()
    {
        Reply reply = Cmd(CMD_EMMC_INFO, null, 15000, true);
        if (reply == null || !reply.Ok || reply.Data.Length < 36)
            return null;
        byte[] data = reply.Data;
        long sectors = BitConverter.ToUInt32(data, 8);
        if (!EmmcMfg.TryGetValue(data[1], out var mfg))
            mfg = "Unknown mfr";
        return new EmmcInfo
        {
            Present = data[0] == 1,
            Mid = data[1],
            Mfg = mfg,
            ExtCsdRev = data[2],
            PreEol = data[3],
            LifeA = data[4],
            LifeB = data[5],
            PartConfig = data[6],
            Sectors = sectors,
            SizeBytes = sectors * 512L,
            BootKb = BitConverter.ToUInt32(data, 12),
            RpmbKb = BitConverter.ToUInt32(data, 16),
            CidHex = BitConverter.ToString(data, 20, 16).Replace("-", ""),
        };
    }

    /// <summary>
    /// Any width other than 4 is sent as 1.
    /// </summary>
    public bool EmmcSetWidth(int bits)
    {
        Reply reply = Cmd(CMD_EMMC_SET_WIDTH, new byte[] { (byte)(bits == 4 ? 4 : 1) }, 8000, true);
        return reply != null && reply.Ok;
    }

    public bool EmmcSetPartition(int part)
    {
        Reply reply = Cmd(CMD_EMMC_SET_PART, new byte[] { (byte)part }, 8000, true);
        return reply != null && reply.Ok;
    }

    /// <summary>
    /// Big-endian 32-bit LBA followed by a 16-bit block count.
    /// </summary>
    private static byte[] LbaReq(long lba, int n)
    {
        return new[] { (byte)(lba >> 24), (byte)(lba >> 16), (byte)(lba >> 8), (byte)lba, (byte)(n >> 8), (byte)n };
    }

    /// <summary>
    /// Switches partition, retrying once after EmmcGetInfo, then reads up to 8 blocks per command.
    /// A failed read gets 4 attempts 30 ms apart, then the partition and width are set up again and
    /// 4 more attempts run 50 ms apart before an IOException. onChunk receives the raw data and the
    /// blocks done so far.
    /// </summary>
    public void EmmcReadStream(int part, long startLba, long nblocks, int busWidth, Action<byte[], long> onChunk)
    {
        _cancel = false;
        if (!EmmcSetPartition(part))
        {
            EmmcGetInfo();
            if (!EmmcSetPartition(part))
                throw new IOException("partition switch failed (read INFO first)");
        }
        if (busWidth == 4)
            EmmcSetWidth(4);

        long remaining = nblocks;
        long lba = startLba;
        while (remaining > 0L)
        {
            CheckCancel();
            int count = (int)Math.Min(8L, remaining);
            byte[] data = null;
            for (int attempt = 0; attempt < 4 && data == null; attempt++)
            {
                CheckCancel();
                // The timeout scales with the block count: 8 blocks give max(10000, 21000) = 21000
                // ms.
                Reply reply = Cmd(CMD_EMMC_READ, LbaReq(lba, count), Math.Max(10000, count * 2000 + 5000), true);
                if (reply != null && reply.Ok && reply.Data.Length >= 512)
                    data = reply.Data;
                else
                    Thread.Sleep(30);
            }
            if (data == null)
            {
                try
                {
                    EmmcGetInfo();
                    EmmcSetPartition(part);
                    if (busWidth == 4)
                        EmmcSetWidth(4);
                }
                catch
                {
                }
                for (int attempt = 0; attempt < 4 && data == null; attempt++)
                {
                    CheckCancel();
                    Reply reply = Cmd(CMD_EMMC_READ, LbaReq(lba, count), Math.Max(10000, count * 2000 + 5000), true);
                    if (reply != null && reply.Ok && reply.Data.Length >= 512)
                        data = reply.Data;
                    else
                        Thread.Sleep(50);
                }
            }
            if (data == null)
                throw new IOException("read failed at block " + lba);
            // Advances by whole 512-byte blocks in the reply. Any extra bytes past a multiple of
            // 512 are still passed to onChunk.
            int got = data.Length / 512;
            if (got == 0)
                throw new IOException("empty read at block " + lba);
            lba += got;
            remaining -= got;
            onChunk(data, nblocks - remaining);
        }
    }

    /// <summary>
    /// Refuses RPMB and does not retry a failed partition switch. Writes up to 7 blocks (3584
    /// bytes) per command and stops early when the stream runs out. Returns the number of blocks
    /// written, and any failed command throws an IOException.
    /// </summary>
    public long EmmcWriteStream(int part, long startLba, Stream file, long nblocks, ProgressFn cb)
    {
        if (part == EMMC_PART_RPMB)
            throw new IOException("RPMB write not supported (needs the secret key)");
        _cancel = false;
        if (!EmmcSetPartition(part))
            throw new IOException("partition switch failed (read INFO first)");

        long written = 0L;
        long lba = startLba;
        byte[] buf = new byte[3584];
        while (written < nblocks)
        {
            CheckCancel();
            int count = (int)Math.Min(7L, nblocks - written);
            int filled = 0;
            int read;
            // Fills the buffer from the stream until count*512 bytes are read or the stream
            // returns 0.
            while (filled < count * 512 && (read = file.Read(buf, filled, count * 512 - filled)) > 0)
                filled += read;
            if (filled == 0)
                break;
            if (filled % 512 != 0)
            {
                // A short last block is padded with 0xFF: 1000 bytes become 1024, sent as 2
                // blocks.
                int padded = (filled / 512 + 1) * 512;
                for (int i = filled; i < padded; i++)
                    buf[i] = 255;
                filled = padded;
            }
            count = filled / 512;
            byte[] data = new byte[6 + filled];
            Buffer.BlockCopy(LbaReq(lba, count), 0, data, 0, 6);
            Buffer.BlockCopy(buf, 0, data, 6, filled);
            Reply reply = Cmd(CMD_EMMC_WRITE, data, Math.Max(12000, count * 3000 + 6000), true);
            if (reply == null || !reply.Ok)
                throw new IOException("write failed at block " + lba);
            lba += count;
            written += count;
            cb?.Invoke(written, nblocks);
        }
        return written;
    }

    /// <summary>
    /// Compares each chunk from EmmcReadStream with the next file bytes, treating bytes past the
    /// file end as 0xFF. Returns the first mismatching LBA, or -1 if all match; read errors and
    /// cancellation propagate. A mismatch at byte 1500 with startLba 100 and 16 blocks done gives
    /// 118.
    /// </summary>
    public long EmmcVerifyStream(int part, long startLba, Stream file, long nblocks, int busWidth, ProgressFn cb)
    {
        long bad = -1L;
        long done = 0L;
        byte[] refBuf = new byte[4096];
        try
        {
            EmmcReadStream(part, startLba, nblocks, busWidth, (chunk, blocksDone) =>
            {
                int filled = 0;
                int read;
                while (filled < chunk.Length && (read = file.Read(refBuf, filled, chunk.Length - filled)) > 0)
                    filled += read;
                for (int i = filled; i < chunk.Length; i++)
                    refBuf[i] = 255;
                for (int i = 0; i < chunk.Length; i++)
                {
                    if (chunk[i] != refBuf[i])
                    {
                        bad = startLba + done + i / 512;
                        // Throwing is the way to stop EmmcReadStream from inside its callback; the
                        // catch below absorbs only this type.
                        throw new VerifyStop();
                    }
                }
                done = blocksDone;
                cb?.Invoke(done, nblocks);
            });
        }
        catch (VerifyStop)
        {
        }
        return bad;
    }

    /// <summary>
    /// Result of EmmcProbeCard: Supported is null when the device did not answer, and Present has
    /// meaning only when Supported is true.
    /// </summary>
    public class EmmcProbe
    {
        public bool? Supported;
        public bool Present;
    }

    public class EmmcInfo
    {
        public bool Present;
        public int Mid;
        public string Mfg;
        public int ExtCsdRev;
        public int PreEol;
        public int LifeA;
        public int LifeB;
        public int PartConfig;
        public long Sectors;
        public long SizeBytes;
        public long BootKb;
        public long RpmbKb;
        public string CidHex;
    }

    private class VerifyStop : Exception
    {
    }
}
