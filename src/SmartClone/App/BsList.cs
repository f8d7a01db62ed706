namespace SmartClone.App;

/// <summary>Bin Studio's partition list: a flicker-free, owner-drawn details ListView (MainForm paints the rows).</summary>
public class BsList : ListView
{
    public BsList()
    {
        DoubleBuffered = true;
        OwnerDraw = true;
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = true;
        HideSelection = false;
    }
}
