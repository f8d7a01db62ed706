namespace SmartClone.App;

/// <summary>A row of the hex editor's bookmark list: its offset and label.</summary>
public sealed class BmItem
{
    public readonly long Off;
    readonly string _label;

    public BmItem(long off, string label) { Off = off; _label = label; }

    public override string ToString() => "0x" + Off.ToString("X8") + "  " + _label;
}
