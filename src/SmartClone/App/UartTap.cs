using System.Diagnostics;
using System.Text;

namespace SmartClone.App;

public partial class MainForm
{
    /// <summary>Taps the UART terminal's received text for a recovery / diagnose run: the reader
    /// thread hands each chunk to <c>_uartSink</c>, which the tap holds until it is disposed.</summary>
    public sealed class UartTap : IDisposable
    {
        readonly MainForm _form;
        readonly Action<string> _sink;
        readonly StringBuilder _buf = new();
        readonly object _lock = new();
        int _lastRx = Environment.TickCount;

        public UartTap(MainForm form)
        {
            _form = form;
            _sink = chunk => { lock (_lock) { _buf.Append(chunk); _lastRx = Environment.TickCount; Monitor.PulseAll(_lock); } };
            form._uartSink = _sink;
        }

        /// <summary>Hands each complete line to onLine for up to <paramref name="seconds"/>; returns early once
        /// the board has been silent for <paramref name="silenceSec"/> (0 = never).</summary>
        public void ReadLines(double seconds, Action<string> onLine, double silenceSec = 0, int sliceMs = 100)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                var lines = new List<string>();
                lock (_lock)
                {
                    int nl;
                    while ((nl = _buf.ToString().IndexOf('\n')) >= 0)
                    {
                        lines.Add(_buf.ToString(0, nl).TrimEnd('\r'));
                        _buf.Remove(0, nl + 1);
                    }
                    int left = (int)Math.Min(sliceMs, seconds * 1000 - sw.Elapsed.TotalMilliseconds);
                    if (lines.Count == 0 && left > 0) Monitor.Wait(_lock, left);
                }
                foreach (var l in lines) onLine(l);
                if (silenceSec > 0 && Environment.TickCount - _lastRx > silenceSec * 1000) break;
            }
        }

        /// <summary>The text after the last line break (e.g. a prompt waiting for input).</summary>
        public string PeekPartial()
        {
            lock (_lock) { var s = _buf.ToString(); return s.Substring(s.LastIndexOf('\n') + 1); }
        }

        public void Dispose()
        {
            if (_form._uartSink == _sink) _form._uartSink = null;
        }
    }
}
