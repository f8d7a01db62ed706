namespace SmartClone.App;

/// <summary>The shared look of list views: row height and a centred hint while the list is empty.</summary>
public static class ListStyle
{
    private static readonly List<KeyValuePair<ListView, Label>> Empties = new();

    static ListStyle() => Application.Idle += Sync;

    public static void Apply(ListView list, string emptyText, int rowHeight = 28)
    {
        list.SmallImageList ??= new ImageList { ImageSize = new Size(1, rowHeight) };
        var hint = new Label
        {
            Text = emptyText, TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(0, 32, list.ClientSize.Width, Math.Max(1, list.ClientSize.Height - 32)),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            ForeColor = Theme.Muted, BackColor = list.BackColor, Font = Theme.UI, UseMnemonic = false
        };
        list.Controls.Add(hint);
        Empties.Add(new KeyValuePair<ListView, Label>(list, hint));
    }

    // After each batch of messages: show each list's hint only while it has no rows.
    private static void Sync(object sender, EventArgs e)
    {
        Empties.RemoveAll(kv => kv.Key.IsDisposed);
        foreach (var kv in Empties)
            if (kv.Value.Visible != (kv.Key.Items.Count == 0)) kv.Value.Visible = kv.Key.Items.Count == 0;
    }
}
