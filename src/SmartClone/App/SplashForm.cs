namespace SmartClone.App;

/// <summary>The branded start-up splash: logo, wordmark and a short line, closing by itself after a moment.</summary>
public class SplashForm : Form
{
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        BackColor = Theme.Raised;
        ClientSize = new Size(460, 240);
        var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(260, 70), Location = new Point(100, 40), BackColor = Theme.Raised, Image = Brand.Logo };
        var mark = new HubWordmark { Location = new Point(105, 124), BackColor = Theme.Raised };
        var line = new Label { Text = "Starting…", Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Raised, AutoSize = false,
                               TextAlign = ContentAlignment.MiddleCenter, Size = new Size(460, 20), Location = new Point(0, 184) };
        Controls.AddRange(new Control[] { logo, mark, line });
        Paint += (s, e) => { using var pen = new Pen(Theme.Border); e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
    }

    /// <summary>Show the splash and return once it has closed itself.</summary>
    public static void Run()
    {
        using var f = new SplashForm();
        using var t = new Timer { Interval = 1800 };
        t.Tick += (s, e) => { t.Stop(); f.Close(); };
        f.Shown += (s, e) => t.Start();
        f.ShowDialog();
    }
}
