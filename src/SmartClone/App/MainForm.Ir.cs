using SmartClone.Protocol;

namespace SmartClone.App;

public partial class MainForm
{
    /// <summary>One captured IR signal: the user's button name, its decode and the raw timings (µs).</summary>
    public sealed class IrRec
    {
        public string Button = "";
        public IrResult Dec;
        public int[] Timings;
    }

    // captured-signals table: header texts and the x of each column (the last one closes the row)
    static readonly string[] IrCols = { "#", "BUTTON", "PROTOCOL", "ADDRESS", "COMMAND", "HEX", "BITS", "OK", "SEND", "DEL" };
    static readonly int[] IrColX = { 10, 46, 206, 366, 446, 526, 676, 726, 776, 834, 880 };
}
