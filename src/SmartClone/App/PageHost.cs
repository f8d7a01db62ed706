namespace SmartClone.App;

/// <summary>TabControl with its tab strip hidden: the nav rail and tool strip switch pages.</summary>
public class PageHost : TabControl
{
    public PageHost()
    {
        Appearance = TabAppearance.FlatButtons;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(0, 1);
    }

    public override Rectangle DisplayRectangle => ClientRectangle;

    public void Add(Page page) => TabPages.Add(page);

    public new Page SelectedTab
    {
        get => base.SelectedTab as Page;
        set => base.SelectedTab = value;
    }
}
