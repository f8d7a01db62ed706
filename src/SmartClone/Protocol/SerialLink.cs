using System;
using System.IO;
using System.IO.Ports;

namespace SmartClone.Protocol {
    public class PortEntry {
        public string Port, Description;
        public bool IsStm { get { return (Description ?? "").ToUpperInvariant().Contains("STM"); } }
        public override string ToString() { return (IsStm ? "★ " : "") + Port + " - " + Description; }
    }

    // Serial data link to the programmer.
    public sealed class SerialLink : ILink, IDisposable {
        readonly SerialPort _p;
        // The port's underlying stream, kept so its finalization can be controlled.
        System.IO.Stream _stream;
        public bool Alive { get { return _alive; } }  // flipped when the cable/port is yanked
        /// <summary>
        /// Volatile so a thread other than the one that hit the failure sees the dead flag without
        /// locking. It starts true because the port opened.
        /// </summary>
        volatile bool _alive = true;

        public SerialLink(string port) {
            _p = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
            _p.DtrEnable = true; _p.RtsEnable = true;
            // 1 << 20 gives a 1 MiB receive buffer and 1 << 16 a 64 KiB send buffer.
            _p.ReadBufferSize = 1 << 20;
            _p.WriteBufferSize = 1 << 16;
            _p.ReadTimeout = 2000; _p.WriteTimeout = 5000;
            _p.Open();
            // Finalization of the base stream stays suppressed while the port is open and is
            // re-registered only after Close in Dispose. If fetching the stream fails, _stream
            // stays null.
            try { _stream = _p.BaseStream; System.GC.SuppressFinalize(_stream); } catch { }
        }

        // IOException: read/write failure
        // InvalidOperationException: port closed underneath us
        // UnauthorizedAccessException: port taken by another process
        // ObjectDisposedException: port already disposed
        static bool IsLinkFailure(Exception e) {
            return e is IOException || e is InvalidOperationException
                || e is UnauthorizedAccessException || e is ObjectDisposedException;
        }

        // A link failure only marks the link dead once the OS has dropped the port from
        // the port list, which is what PortGone checks.
        void MarkDead(Exception e) {
            // A disposed port cannot recover, so it is marked dead without checking the port list.
            if (e is ObjectDisposedException) { _alive = false; return; }
            if (!IsLinkFailure(e)) return;
            if (PortGone()) _alive = false;
        }

        // True when the port is no longer enumerated by the OS (i.e. truly unplugged).
        // If the port name is unknown or enumeration fails, assume it is still present.
        bool PortGone() {
            try {
                var name = _p.PortName;
                if (string.IsNullOrEmpty(name)) return false;
                foreach (var n in SerialPort.GetPortNames())
                    if (string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            } catch { return false; }   // couldn't enumerate -> can't conclude unplugged
        }

        /// <summary>
        /// Never throws. A failure reports 0 bytes, the same as an empty buffer.
        /// </summary>
        public int Available { get { try { return _p.BytesToRead; } catch (Exception e) { MarkDead(e); return 0; } } }
        public void Discard() { try { _p.DiscardInBuffer(); } catch (Exception e) { MarkDead(e); throw; } }
        public void Write(byte[] b, int off, int n) { try { _p.Write(b, off, n); } catch (Exception e) { MarkDead(e); throw; } }
        public int Read(byte[] b, int off, int n, int timeoutMs) {
            // The timeout is clamped to at least 1 ms. A timeout returns 0 rather than throwing,
            // so callers must read 0 as "nothing arrived yet".
            _p.ReadTimeout = Math.Max(1, timeoutMs);
            try { return _p.Read(b, off, n); } catch (TimeoutException) { return 0; } catch (Exception e) { MarkDead(e); throw; }
        }
        public void Dispose() {
            try {
                _p.Close();
                if (_stream != null) GC.ReRegisterForFinalize(_stream);
            } catch { }
        }
    }
}
