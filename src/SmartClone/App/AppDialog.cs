using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>
/// Themed replacement for <see cref="MessageBox"/> — no native Windows chrome, just the app's own
/// card.
/// <para>
/// Title, body text, a confirm button, and (when asking) a cancel button.
/// <see cref="Info"/> for a notice, <see cref="Confirm"/> for a yes/no question.
/// </para>
/// </summary>
public static class AppDialog
{
    /// <summary>Shows a notice with a single OK button. Returns once dismissed.</summary>
    public static DialogResult Info(IWin32Window? owner, string title, string message)
        => Show(owner, title, message, null, "OK");

    /// <summary>Shows a confirm/cancel question. Returns <see cref="DialogResult.Yes"/> if the user
    /// confirms, <see cref="DialogResult.No"/> otherwise (Cancel/Esc/X).</summary>
    public static DialogResult Confirm(IWin32Window? owner, string title, string message, string okText = "OK")
        => Show(owner, title, message, okText, "Cancel");

    private static DialogResult Show(IWin32Window? owner, string title, string message, string? yesText, string? noText = null)
    {
        // The using disposes the dialog once ShowDialog returns its result.
        using var dlg = new DialogForm(title, message, yesText, noText);
        return dlg.ShowDialog(owner);
    }

    /// <summary>The themed dialog itself — a borderless floating card, matching the app's look
    /// rather than a native Windows message box.</summary>
    private sealed class DialogForm : Form
    {
        // Mono 6.8 lacks Control.DeviceDpi at run time; the screen's DPI from a Graphics works on both.
        private new int DeviceDpi { get { using var g = CreateGraphics(); return (int)g.DpiX; } }

        public DialogForm(string title, string message, string? yesText, string? noText)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // Lets the form see Esc before the focused button does.
            KeyPreview = true;
            BackColor = Theme.Surface;
            // Every size is already scaled by S, so automatic scaling would enlarge the dialog a
            // second time.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.UI;

            // Multiplying before dividing keeps integer precision. At 144 DPI, S(460) = 460 * 144
            // / 96 = 690.
            int S(int v) => v * DeviceDpi / 96;        // design is at 96 DPI; scale to the live screen

            int width = S(460);
            int pad = S(24);
            int y = pad;

            var titleLbl = new Label
            {
                Text = title ?? "",
                Font = Theme.F("Segoe UI Semibold", 15, FontStyle.Regular),
                ForeColor = Theme.Fg,
                BackColor = Theme.Surface,
                AutoSize = false,
                UseMnemonic = false,
                Location = new Point(pad, y),
                Size = new Size(width - pad * 2, S(28))
            };
            Controls.Add(titleLbl);
            y = titleLbl.Bottom + S(10);

            var msgLbl = new Label
            {
                Text = message ?? "",
                Font = Theme.F("Segoe UI", 10.5f, FontStyle.Regular),
                ForeColor = Theme.Muted,
                BackColor = Theme.Surface,
                AutoSize = false,
                UseMnemonic = false,
                Location = new Point(pad, y)
            };
            // Measure the message's real height rather than assuming — it can wrap to 1, 2 or 3
            // lines, and the dialog grows to fit rather than clipping it.
            int msgH = TextRenderer.MeasureText(message ?? "", msgLbl.Font, new Size(width - pad * 2, 0),
                TextFormatFlags.WordBreak).Height + S(4);
            msgLbl.Size = new Size(width - pad * 2, msgH);
            Controls.Add(msgLbl);
            y = msgLbl.Bottom + S(22);

            int btnW = S(118), btnH = S(40), gap = S(10);

            // Confirm is the right-most/white button (matches the app's usual primary-right layout).
            var okBtn = MainForm.MakeButton(yesText ?? noText ?? "OK", "primary", btnW);
            okBtn.Height = btnH;
            // Yes marks a confirmed question; OK marks a dismissed notice.
            okBtn.DialogResult = yesText != null ? DialogResult.Yes : DialogResult.OK;
            okBtn.Location = new Point(width - pad - btnW, y);
            Controls.Add(okBtn);
            AcceptButton = okBtn;

            if (yesText != null)
            {
                var cancelBtn = MainForm.MakeButton(noText ?? "Cancel", "ghost", btnW);
                cancelBtn.Height = btnH;
                cancelBtn.DialogResult = DialogResult.No;
                // The cancel button sits one gap to the left of the confirm button.
                cancelBtn.Location = new Point(okBtn.Left - gap - btnW, y);
                Controls.Add(cancelBtn);
                CancelButton = cancelBtn;
            }

            // The client height ends one pad below the buttons, so the card fits its content
            // exactly.
            y = okBtn.Bottom + pad;
            ClientSize = new Size(width, y);

            // Esc always counts as cancel/dismiss, same as clicking the X.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = yesText != null ? DialogResult.No : DialogResult.OK;
                    Close();
                }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The window is clipped to a rounded shape only once it is shown, when its final size
            // is known. The radius is 16 at 96 DPI, which becomes 24 at 144 DPI.
            using var gp = Clr.Round(new RectangleF(0, 0, Width, Height), 16f * DeviceDpi / 96f);
            Region = new Region(gp);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Insetting by half a pixel and shrinking by 1.5 keeps the 1-pixel outline inside the
            // clipped region, so no edge of it is cut off.
            using var gp = Clr.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16f * DeviceDpi / 96f);
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawPath(pen, gp);
        }
    }
}
