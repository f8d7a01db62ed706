/*
 * Shows a modal dialog, after a UART session, that records the board outcome (brand, model, board,
 * symptom, result, fix, notes) through UartSessionRecorder. The constructor stacks labelled rows
 * with a shared y cursor. The brand, model and board boxes are editable and offer suggestions from
 * recently recorded values in the session directory. Save checks that a symptom is chosen, writes
 * the outcome and closes with OK. SKIP or Esc closes with Cancel. The caller can read DontAsk
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SmartClone.App
{
    public class UartOutcomeForm : Form
    {
        /// <summary>
        /// _dir must be set before the History calls in the constructor, because they read it to
        /// load past values.
        /// </summary>
        readonly string _dir, _sessionId;
        readonly ComboBox _brand, _model, _board, _symptom, _outcome, _fix;
        readonly TextBox _notes;
        /// <summary>
        /// Public so the caller can read the checkbox after the dialog closes.
        /// </summary>
        public readonly CheckBox DontAsk;
        /// <summary>
        /// Order matters: Save maps the selected position onto UartSessionRecorder.Outcomes by
        /// index.
        /// </summary>
        static readonly string[] OutcomeLabels = new[] { "Fixed", "Not fixed", "Still working on it", "Just testing / no fault" };
        public UartOutcomeForm(string dir, string sessionId, string summary)
        {
            _dir = dir; _sessionId = sessionId;
            Text = "Record board result"; ClientSize = new Size(520, 470);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.UI; AutoScaleDimensions = Theme.AutoScaleDims;
            AutoScaleMode = AutoScaleMode.Dpi; Brand.Apply(this);
            var pad = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            int y = 10;
            pad.Controls.Add(new Label { Text = "Helps find recurring faults across boards. Session: " + summary, ForeColor = Theme.Muted, Font = Theme.Small, Location = new Point(18, y), Size = new Size(480, 34), BackColor = Theme.Bg });
            y += 40;
            // The lambda captures y and advances it past each control. For example, the 64-pixel
            // notes box moves y by 72, while a shorter combo moves it by at least 34. The return
            // value is not used.
            Func<string, Control, int> row = (label, ctl) =>
            {
                pad.Controls.Add(new Label { Text = label, ForeColor = Theme.Muted, Font = Theme.BtnSm, Location = new Point(18, y + 4), Size = new Size(120, 20), BackColor = Theme.Bg });
                ctl.Location = new Point(142, y); pad.Controls.Add(ctl);
                y += Math.Max(ctl.Height, 26) + 8; return y;
            };
            _brand = History("tv_brand"); row("TV brand", _brand);
            _model = History("tv_model"); row("Model", _model);
            _board = History("board_id"); row("Board / chassis", _board);
            _symptom = Themed.Combo(356, false); _symptom.Items.AddRange(UartSessionRecorder.Symptoms); row("Symptom", _symptom);
            // Starts on "Still working on it" so that saving without a change records an open
            // result.
            _outcome = Themed.Combo(356, false); _outcome.Items.AddRange(OutcomeLabels); _outcome.SelectedIndex = 2; row("Result", _outcome);
            _fix = Themed.Combo(356, false); _fix.Items.AddRange(UartSessionRecorder.Fixes); row("Fix / action", _fix);
            _notes = new TextBox { Width = 356, Height = 64, Multiline = true, BackColor = Theme.HexBg, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle };
            row("Notes", _notes);
            DontAsk = Themed.Check("Don't ask after every UART session", false);
            DontAsk.Location = new Point(142, y); pad.Controls.Add(DontAsk);
            var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 14, 0), BackColor = Theme.Bg };
            var save = new ToolButton { Text = "SAVE", Kind = "primary", Width = 110 };
            var skip = new ToolButton { Text = "SKIP", Kind = "ghost", Width = 90 };
            save.Click += (s, e) => Save();
            skip.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btns.Controls.Add(save); btns.Controls.Add(skip);
            // pad, which is docked to Fill, is added first, so WinForms lays it out last and it
            // fills the space the later-added button strip and band leave.
            Controls.Add(pad); Controls.Add(btns); Controls.Add(Brand.Band("Board result", "UART session " + sessionId, 50));
            CancelButton = skip;
        }
        /// <summary>
        /// Editable combo seeded with up to 200 recent values of the given field, with autocomplete
        /// that suggests from those items.
        /// </summary>
        ComboBox History(string field)
        {
            var c = Themed.Combo(356, true);
            var vals = UartSessionRecorder.RecentValues(_dir, field, 200);
            c.Items.AddRange(vals.ToArray());
            c.AutoCompleteMode = AutoCompleteMode.SuggestAppend; c.AutoCompleteSource = AutoCompleteSource.ListItems;
            return c;
        }
        void Save()
        {
            // Symptom is the only required field. Returning here keeps the dialog open.
            if (_symptom.SelectedIndex < 0) { MessageBox.Show(this, "Pick the symptom (or press SKIP).", "Board result", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                UartSessionRecorder.RecordOutcome(_dir, _sessionId, _brand.Text, _model.Text, _board.Text,
                    _symptom.SelectedItem as string, UartSessionRecorder.Outcomes[Math.Max(0, _outcome.SelectedIndex)], _fix.SelectedItem as string, _notes.Text, DateTime.Now);
                // DialogResult is set before Close so the caller sees OK only after the record was
                // written.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't save: " + ex.Message, "Board result", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
