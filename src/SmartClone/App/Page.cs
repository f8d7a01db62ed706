namespace SmartClone.App;

/// <summary>One page of the main window, known by its nav key.</summary>
public class Page : TabPage
{
    public Page(string key) : base(key)
    {
        BackColor = Theme.Bg;
        ForeColor = Theme.Fg;
        UseVisualStyleBackColor = false;
    }
}
