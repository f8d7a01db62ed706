/*
 * Gates the tool behind one fixed-size form that collects registration details, shows the
 * connected tool's serial and activates its licence. The name, mobile, country and email boxes are
 * built only when no registration is stored, and DoActivate treats a non-null _name as the sign
 * that those details must be validated and saved first. Activation runs SecurityManager.Establish
 * on a background task and posts the result back to the UI thread with BeginInvoke. On success
 * LicenceOk becomes true and the form closes with DialogResult.OK after a short pause, so callers
 * should read LicenceOk or the dialog result once it returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SmartClone.Security;

namespace SmartClone.App;

/// <summary>
/// One screen that gates the whole tool: find the tool (serial / device id, live), register once (name /
/// mobile / country / email — saved), then activate the licence for this tool.
/// </summary>
public class ActivationWindow : Form
{
    /// <summary>
    /// Performs the activation and supplies the Reason text shown in the status label, both before
    /// and after an attempt.
    /// </summary>
    private readonly SecurityManager _sec;
    private readonly string _serial, _fw, _hw;
    /// <summary>
    /// These stay null when a registration already exists; DoActivate checks _name to decide
    /// whether to validate and save.
    /// </summary>
    private TextBox? _name, _mobile, _country, _email;
    private Label? _status;
    private ToolButton? _activate;
    /// <summary>
    /// Set only after a successful Establish; a form closed any other way leaves it false.
    /// </summary>
    public bool LicenceOk { get; private set; }

    public ActivationWindow(SecurityManager sec, string serial, string fw, string hw)
    {
        // Null arguments become empty strings so the Length checks below work; an empty serial
        // means no tool is connected.
        _sec = sec; _serial = serial ?? ""; _fw = fw ?? ""; _hw = hw ?? "";
        Text = "BRASALIA Repair Hub — Tool Activation";
        ClientSize = new Size(520, 620);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.Fg;
        Font = Theme.UI;
        AutoScaleDimensions = Theme.AutoScaleDims;
        AutoScaleMode = AutoScaleMode.Dpi;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Build();
    }

    private void Build()
    {
        var head = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Raised };
        var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(210, 36), Location = new Point(155, 18), BackColor = Theme.Raised };
        try { var s = typeof(ActivationWindow).Assembly.GetManifestResourceStream("SmartClone.logo.png"); if (s != null) logo.Image = Image.FromStream(s); } catch { }
        head.Controls.Add(logo);
        head.Controls.Add(new Label { Text = "Tool Activation", ForeColor = Theme.Muted, AutoSize = false, Size = new Size(520, 20), Location = new Point(0, 60), TextAlign = ContentAlignment.MiddleCenter, BackColor = Theme.Raised });
        Controls.Add(head);

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(26, 14, 26, 10) };
        // Putting the body at index 0 makes WinForms dock it last, so its Fill takes only the
        // space below the Top header.
        Controls.Add(body); Controls.SetChildIndex(body, 0);
        // Running vertical cursor shared by the local helpers; each one moves it past the control
        // it adds plus a gap.
        int y = 0;
        bool registered = Registration.Get() != null;

        Label line(string t, Font f, Color c, int gap = 8)
        {
            var l = new Label { Text = t, Font = f, ForeColor = c, AutoSize = true, Location = new Point(0, y), BackColor = Theme.Bg, UseMnemonic = false };
            body.Controls.Add(l); y += l.PreferredHeight + gap;
            return l;
        }
        // Adds a small caption with a 2-pixel gap and then a 460-wide box, moving y past the box
        // plus 8 pixels.
        TextBox field(string label, string val)
        {
            line(label, Theme.BtnSm, Theme.Muted, 2);
            var t = new TextBox { Text = val, Font = Theme.F("Segoe UI", 10, FontStyle.Regular), BackColor = Theme.HexBg, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle, Width = 460, Location = new Point(0, y) };
            body.Controls.Add(t); y += t.Height + 8;
            return t;
        }

        if (!registered)
        {
            line("Register your details", Theme.Big, Theme.Fg);
            _name = field("Full name", "");
            _mobile = field("Mobile", "");
            _country = field("Country", "");
            _email = field("Email", "");
            y += 4;
        }

        line("Your tool", Theme.Big, Theme.Fg);
        var serBox = new TextBox { Text = _serial.Length > 0 ? _serial : "— connect a tool —", ReadOnly = true, Font = Theme.MonoBold, BackColor = Theme.HexBg, ForeColor = _serial.Length > 0 ? Theme.SuccessHov : Theme.Warning, BorderStyle = BorderStyle.FixedSingle, Width = 360, Location = new Point(0, y) };
        var copy = new ToolButton { Text = "COPY", Kind = "ghost", Width = 92, Height = 26, Location = new Point(368, y - 1) };
        // Clipboard errors are swallowed, and the button text then stays "COPY".
        copy.Click += (_, _) => { try { Clipboard.SetText(_serial); copy.Text = "COPIED ✓"; } catch { } };
        body.Controls.Add(serBox); body.Controls.Add(copy);
        y += serBox.Height + 6;
        line("Firmware " + (_fw.Length > 0 ? "v" + _fw : "—") + "     Device id: " + (_serial.Length > 0 ? _serial.ToUpperInvariant() : "—"), Theme.Small, Theme.FgDim, 14);
        line("Send this serial number to JALDATEC Electronics Private Limited to get your tool activated.\nThen press ACTIVATE — the licence is downloaded and locked to this tool.", Theme.UI, Theme.Muted, 12);

        // Fixed at 46 pixels high so a two-line reason fits without shifting the buttons below it.
        _status = new Label { Text = _sec.Reason, ForeColor = Theme.Warning, AutoSize = false, Size = new Size(460, 46), Location = new Point(0, y), BackColor = Theme.Bg };
        body.Controls.Add(_status);
        y += 52;
        _activate = new ToolButton { Text = "ACTIVATE", Kind = "success", Size = new Size(460, 44), Location = new Point(0, y), Font = Theme.F("Segoe UI", 11, FontStyle.Bold) };
        _activate.Click += (_, _) => DoActivate();
        body.Controls.Add(_activate);
        y += 52;
        var quit = new ToolButton { Text = "Close", Kind = "ghost", Size = new Size(460, 32), Location = new Point(0, y) };
        quit.Click += (_, _) => Close();
        body.Controls.Add(quit);

        // Enter triggers activation and Esc closes the form.
        CancelButton = quit; AcceptButton = _activate;
    }

    /// <summary>
    /// Does nothing if the label has not been created.
    /// </summary>
    private void Status(string t, Color c) { if (_status == null) return; _status.Text = t; _status.ForeColor = c; }

    private void DoActivate()
    {
        if (_serial.Length == 0) { Status("Connect the Smart Clone tool first — its serial number is needed.", Theme.Error); return; }

        // 1) Registration — saved once and reused.
        if (_name != null)
        {
            // The mobile number must be at least 7 characters after trimming, so "12345" is
            // rejected; email and country are not checked.
            if (_name.Text.Trim().Length == 0 || _mobile!.Text.Trim().Length < 7)
            { Status("Please enter your name and a valid mobile number.", Theme.Error); return; }
            // Saves the text as typed, without trimming.
            Registration.Save(_name.Text, _mobile!.Text, _country!.Text, _email!.Text);
        }

        // 2) Activate off the UI thread.
        _activate!.Enabled = false; _activate.Text = "ACTIVATING…";
        Status("Contacting the licence server…", Theme.Muted);
        // Copies the fields into locals so the background lambda captures fixed values.
        string serial = _serial, fw = _fw, hw = _hw;
        // The continuation runs whether Establish returns or throws.
        System.Threading.Tasks.Task.Run(() => _sec.Establish(serial, fw, hw)).ContinueWith(t =>
        {
            // Skips the UI update once the form is disposed; if BeginInvoke still throws, the
            // empty catch below absorbs it.
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The fault is checked first because reading Result on a faulted task would
                    // rethrow its exception.
                    bool ok = !t.IsFaulted && t.Result;
                    _activate.Enabled = true; _activate.Text = "ACTIVATE";
                    if (ok)
                    {
                        LicenceOk = true;
                        Status("✓ Activated — " + _sec.Reason, Theme.Success);
                        // This WinForms timer ticks on the UI thread, so the success message stays
                        // visible for 1200 ms before the form closes.
                        var close = new System.Windows.Forms.Timer { Interval = 1200 };
                        close.Tick += (_, _) => { close.Stop(); DialogResult = DialogResult.OK; Close(); };
                        close.Start();
                    }
                    else Status("Not activated: " + _sec.Reason, Theme.Error);
                }));
            }
            catch { }
        });
    }
}
