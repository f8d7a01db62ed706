using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SmartClone.App
{
    /// <summary>
    /// A small, one-off sign-in sheet, to match the BRASALIA mobile app's flow:
    ///
    ///   1. The customer enters their mobile number.
    ///   2. BRASALIA sends a 6-digit code (by SMS, or by email for numbers outside India).
    ///   3. The customer enters the code. Correct → they're in.
    ///
    /// <para>
    /// New customers fill in a two-page signup (their details, then a skill level) before the code is sent.
    /// </para>
    /// </summary>
    public class LoginForm : Form
    {
        enum Step
        {
            /// <summary>Entering the phone number.</summary>
            Phone,
            /// <summary>Entering the 6-digit code that was sent.</summary>
            Code,
            /// <summary>The code was right, but signing in on this PC didn't go through.</summary>
            Blocked,
            /// <summary>New account, step 1: who the customer is.</summary>
            Details,
            /// <summary>New account, step 2: pick a skill level.</summary>
            Skill,
            /// <summary>A number that already has an account, to sign in with.</summary>
            Exists,
        }

        const int W = 400;

        readonly Panel _body;
        readonly Label _title, _sub, _msg, _fieldLbl, _resend, _change, _create;
        readonly Field _phoneBox, _codeBox;
        readonly ToolButton _go;
        readonly Timer _resendTimer = new Timer { Interval = 1000 };
        int _resendLeft;

        ComboBox _country;
        string   _phone = "";
        string   _reqId = "";                                // correlates a send-code with the verify that follows
        bool     _byEmail;                                   // true when the code was emailed, not texted
        Country  _loginCountry = Countries.India;
        Step _step;
        Auth.SignupProfile _signup;
        Panel _suHost, _suDetails, _suSkill;
        Field _suName, _suPhone, _suAge, _suShop, _suStreet, _suCity, _suPin, _suEmail;
        ComboBox _suCountry;
        Label _suMsg1, _suMsg2;
        ToolButton _suNext, _suCreate;
        SkillOption[] _suSkills;
        CheckBox _suLegal;

        public LoginForm(string prefillMobile, string blocked, bool premiumBlock)
        {
            SuspendLayout();
            AutoScaleDimensions = Theme.AutoScaleDims; AutoScaleMode = AutoScaleMode.Dpi;
            Text = "BRASALIA Repair Hub";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
            Font = Theme.UI;
            Brand.Apply(this);

            _body = new Panel { Location = new Point(40, 36), Size = new Size(W, 440), BackColor = Theme.Bg };
            Controls.Add(_body);

            int y = 0;
            _body.Controls.Add(new HubWordmark { Location = new Point(0, y), Size = new Size(W, 40), BackColor = Theme.Bg });

            y += 74;
            _title = new Label
            {
                Location = new Point(0, y), AutoSize = true,
                Font = Theme.F("Segoe UI Semibold", 17f),
                ForeColor = Theme.Fg, BackColor = Theme.Bg,
            };
            _body.Controls.Add(_title);

            y += 38;
            _sub = new Label
            {
                Location = new Point(0, y), Size = new Size(W, 44),
                Font = Theme.UI, ForeColor = Theme.Muted, BackColor = Theme.Bg,
            };
            _body.Controls.Add(_sub);

            y += 62; // room for a two-line sentence under the title, without overlapping the box
            _fieldLbl = new Label
            {
                Location = new Point(0, y), AutoSize = true,
                Font = Theme.F("Segoe UI Semibold", 9f),
                ForeColor = Theme.Muted, BackColor = Theme.Bg,
            };
            _body.Controls.Add(_fieldLbl);

            y += 22;
            // A country picker above the number; it sets the box's prefix and digit count.
            // Hidden on the code step.
            _country = new ComboBox
            {
                Location = new Point(0, y), Size = new Size(W, 30),
                Visible = false,
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                Font = Theme.F("Segoe UI", 10f), MaxDropDownItems = 12,
            };
            foreach (Country c in Countries.All) _country.Items.Add(c);
            _country.SelectedItem = Countries.India;
            _country.SelectedIndexChanged += delegate { OnCountryChanged(); };
            _body.Controls.Add(_country);

            y += 40;
            _phoneBox = new Field("+91", Theme.F("Segoe UI", 13f))
            {
                Location = new Point(0, y), Size = new Size(W, 46),
            };
            _phoneBox.Input.MaxLength = 10;
            _phoneBox.Input.Text = Register.NormalizeMobile(prefillMobile);

            _codeBox = new Field(null, Theme.F("Consolas", 18f))
            {
                Location = new Point(0, y), Size = new Size(W, 46), Visible = false,
            };
            _codeBox.Input.MaxLength = 6;
            _codeBox.Input.TextAlign = HorizontalAlignment.Center;

            // Digits only, wherever the customer types.
            foreach (Field f in new[] { _phoneBox, _codeBox })
                f.Input.KeyPress += delegate (object s, KeyPressEventArgs e)
                {
                    if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
                };

            _body.Controls.Add(_phoneBox);
            _body.Controls.Add(_codeBox);

            y += 60;
            _go = new ToolButton
            {
                Kind = "primary", Location = new Point(0, y), Size = new Size(W, 44),
                Font = Theme.F("Segoe UI Semibold", 11f),
            };
            _go.Click += delegate { Go(); };
            _body.Controls.Add(_go);

            // Typing the full code is the same as pressing the button.
            _codeBox.Input.TextChanged += delegate
            {
                if (_codeBox.Input.Text.Length == 6 && _go.Enabled) Go();
            };

            y += 56; // a little more clearance under the main button
            _resend = new Label
            {
                Location = new Point(0, y), AutoSize = true,
                Font = Theme.UI, ForeColor = Theme.Brand, BackColor = Theme.Bg,
                Cursor = Cursors.Hand,
            };
            _resend.Click += delegate { if (_step == Step.Code && _resendLeft <= 0) SendCode(); };

            // "Change number" sits at the row's right edge, so the pair reads "resend ... change".
            _change = new Label
            {
                AutoSize = true,
                Font = Theme.UI, ForeColor = Theme.Brand, BackColor = Theme.Bg,
                Cursor = Cursors.Hand, Text = "Change number",
            };
            _change.Click += delegate
            {
                if (_step == Step.Code)
                {
                    if (_signup != null) ShowDetails();   // a signup code is about the number on the form
                    else                 ShowPhone();
                }
            };

            _create = new Label
            {
                Location = new Point(0, y), AutoSize = true,
                Font = Theme.UIBold, ForeColor = Theme.Brand, BackColor = Theme.Bg,
                Cursor = Cursors.Hand, Text = "New to BRASALIA?  Create an account",
            };
            _create.Click += delegate
            {
                if (!_go.Enabled) return;
                if (_step == Step.Phone) { ShowDetails(); return; }
                if (_step == Step.Exists)                       // the number already has an account
                {
                    _suPhone.Input.Text = "";                   // a fresh form; typing the taken number again
                    ShowDetails();                              // would just be refused.
                    _suPhone.Input.Focus();
                }
            };

            _body.Controls.Add(_resend);
            _body.Controls.Add(_change);
            _body.Controls.Add(_create);
            _body.Layout += delegate
            {
                _change.Location = new Point(_body.Width - _change.Width, _resend.Top);
            };

            y += 30;
            _msg = new Label
            {
                Location = new Point(0, y), Size = new Size(W, 60),
                Font = Theme.UI, ForeColor = Theme.Muted, BackColor = Theme.Bg,
                UseMnemonic = false,
            };
            _body.Controls.Add(_msg);

            y += 70; // clears the two-line "number not registered" message before the divider
            _body.Controls.Add(new Label { Location = new Point(0, y), Size = new Size(W, 1), BackColor = Theme.Border });
            y += 14;
            _body.Controls.Add(new Label
            {
                Location = new Point(0, y), Size = new Size(W, 20),
                Font = Theme.Small, ForeColor = Theme.FgDim, BackColor = Theme.Bg,
                Text = "JALDATEC Electronics Private Limited   ·   v2.2",
            });
            y += 20;

            _body.Height = y;
            ClientSize = new Size(480, y + 36 + 32);
            _resendTimer.Tick += delegate
            {
                if (--_resendLeft <= 0) _resendTimer.Stop();
                UpdateResend();
            };

            BuildSignup();

            AcceptButton = _go;
            ResumeLayout(false);
            PerformLayout();
            if (premiumBlock)
                ShowBlocked(blocked);
            else
            {
                ShowPhone();
                if (!string.IsNullOrEmpty(blocked)) Say(blocked, true);
            }
            // Detail pages open at their real height (they'd otherwise be clipped); Back restores this.
            Load += delegate { _baseClient = ClientSize; };

            Shown += delegate { if (_step == Step.Phone) { _phoneBox.Input.Focus(); _phoneBox.Input.SelectionStart = _phoneBox.Input.TextLength; } };
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _resendTimer.Dispose();
            base.OnFormClosed(e);
        }

        // ---- the signup flow's pages -----------------------------------------------------------

        Size _baseClient;                       // the phone/code window, remembered for Back

        /// <summary>The signup's pages.</summary>
        void BuildSignup()
        {
            // A host that's the same width as the phone/code body. AutoScroll makes a page too tall for the
            // screen (Details' nine rows) scroll inside instead of being clipped off the bottom.
            _suHost = new Panel { Location = _body.Location, Size = new Size(W, 100), BackColor = Theme.Bg, AutoScroll = true, Visible = false };
            Controls.Add(_suHost);

            // ---- page 1: who they are -------------------------------------------------------
            _suDetails = new Panel { Location = new Point(0, 0), Width = W, BackColor = Theme.Bg };
            int y = SuHeader(_suDetails, "Create your account", "Tell us a little about yourself. This is the same BRASALIA account as the mobile app.");

            _suName    = SuField(_suDetails, "Full name *", null,   0, y, W, 80, false, "e.g. Ramesh Kumar");
            y += 72;

            // The country decides the phone prefix and how many digits the number takes.
            _suDetails.Controls.Add(new Label
            {
                Text = "Country *", Location = new Point(0, y), AutoSize = true,
                Font = Theme.F("Segoe UI Semibold", 9f), ForeColor = Theme.Muted, BackColor = Theme.Bg,
            });
            _suCountry = new ComboBox
            {
                Location = new Point(0, y + 20), Size = new Size(W, 34),
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                Font = Theme.F("Segoe UI", 11f), MaxDropDownItems = 12,
            };
            foreach (Country c in Countries.All) _suCountry.Items.Add(c);
            _suCountry.SelectedItem = Countries.India;
            _suCountry.SelectedIndexChanged += delegate { OnSuCountryChanged(); };
            _suDetails.Controls.Add(_suCountry);
            y += 72;

            _suPhone   = SuField(_suDetails, "Mobile number *", "+91",  0, y, 194, 10, true,  null);
            _suAge     = SuField(_suDetails, "Age *",           null, 206, y, 194,  3, true,  "e.g. 38");
            y += 72;

            _suEmail   = SuField(_suDetails, "Email (only for numbers outside India)", null, 0, y, W, 120, false, "you@example.com");
            y += 72;

            _suShop    = SuField(_suDetails, "Shop name *", null, 0, y, W, 120, false, "e.g. Sri Murugan TV Service");
            y += 72;
            _suStreet  = SuField(_suDetails, "Street / area *", null, 0, y, W, 200, false, "Door no., street, area");
            y += 72;
            _suCity    = SuField(_suDetails, "City *",     null,   0, y, 194, 80, false, null);
            _suPin     = SuField(_suDetails, "PIN code *", null, 206, y, 194,  6, true,  "6 digits");
            y += 72;

            _suMsg1    = SuMsg(_suDetails, y);
            y += 44;
            _suNext = new ToolButton
            {
                Kind = "primary", Text = "Next", Location = new Point(0, y), Size = new Size(W, 44),
                Font = Theme.F("Segoe UI Semibold", 11f),
            };
            _suNext.Click += delegate { Go(); };
            _suDetails.Controls.Add(_suNext);
            y += 56;
            y = SuLink(_suDetails, "Already have an account?  Sign in", y, delegate { ShowPhone(); });

            _suDetails.Height = y;
            _suHost.Controls.Add(_suDetails);

            // ---- page 2: the skill level, for the typical BRASALIA repair jobs ------------------
            _suSkill = new Panel { Location = new Point(0, 0), Width = W, BackColor = Theme.Bg, Visible = false };
            y = SuHeader(_suSkill, "Your TV repair skill level", "Select the option that best describes you.");

            var opts = new[]
            {
                new SkillOption("basic",        "Basic",        "I'm learning TV repair."),
                new SkillOption("intermediate", "Intermediate", "I can handle common TV repairs."),
                new SkillOption("advanced",     "Advanced",     "I handle component-level and difficult repairs."),
                new SkillOption("professional", "Professional", "I'm an experienced TV repair technician."),
            };
            foreach (var o in opts)
            {
                o.Location = new Point(0, y);
                o.Size = new Size(W, 56);
                SkillOption mine = o;
                o.Click += delegate
                {
                    foreach (SkillOption x in _suSkills) x.Selected = x == mine;
                };
                _suSkill.Controls.Add(o);
                y += 64;
            }
            _suSkills = opts;
            opts[0].Selected = true;

            y += 6;
            _suLegal = new CheckBox
            {
                Location = new Point(0, y + 2), Size = new Size(20, 20), BackColor = Theme.Bg,
            };
            var legalText = new LinkLabel
            {
                Location = new Point(24, y), Size = new Size(W - 24, 40),
                Font = Theme.UI, BackColor = Theme.Bg, ForeColor = Theme.Fg, LinkColor = Theme.Brand,
                ActiveLinkColor = Theme.Brand, VisitedLinkColor = Theme.Brand, LinkBehavior = LinkBehavior.HoverUnderline,
                UseMnemonic = false,
                Text = "I have read and agree to the Privacy Policy and Terms & Conditions",
            };
            legalText.Links.Add(legalText.Text.IndexOf("Privacy Policy", StringComparison.Ordinal), "Privacy Policy".Length, "https://www.repairhub.example/privacy-policy");
            legalText.Links.Add(legalText.Text.IndexOf("Terms & Conditions", StringComparison.Ordinal), "Terms & Conditions".Length, "https://www.repairhub.example/terms-and-conditions");
            legalText.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); }
                catch { }
            };
            _suSkill.Controls.Add(_suLegal);
            _suSkill.Controls.Add(legalText);
            y += 44;
            _suMsg2 = SuMsg(_suSkill, y);
            y += 44;
            _suCreate = new ToolButton
            {
                Kind = "primary", Text = "Create my account", Location = new Point(0, y), Size = new Size(W, 44),
                Font = Theme.F("Segoe UI Semibold", 11f),
            };
            _suCreate.Click += delegate { Go(); };
            _suSkill.Controls.Add(_suCreate);
            y += 56;
            y = SuLink(_suSkill, "‹  Back", y, delegate { ShowDetails(); });

            _suSkill.Height = y;
            _suHost.Controls.Add(_suSkill);
        }

        // Small builders for the signup pages — same look as the rest of the sheet.

        int SuHeader(Panel p, string title, string sub)
        {
            p.Controls.Add(new Label
            {
                Text = title, Location = new Point(0, 0), AutoSize = true,
                Font = Theme.F("Segoe UI Semibold", 17f), ForeColor = Theme.Fg, BackColor = Theme.Bg,
            });
            p.Controls.Add(new Label
            {
                Text = sub, Location = new Point(0, 38), Size = new Size(W, 40),
                Font = Theme.UI, ForeColor = Theme.Muted, BackColor = Theme.Bg,
            });
            return 90;   // where the first field goes
        }

        /// A label above a 40px field (a prefix for the phone box).
        Field SuField(Panel p, string label, string prefix, int x, int y, int w, int maxLen, bool digits, string hint)
        {
            p.Controls.Add(new Label
            {
                Text = label, Location = new Point(x, y), AutoSize = true,
                Font = Theme.F("Segoe UI Semibold", 9f), ForeColor = Theme.Muted, BackColor = Theme.Bg,
            });
            var f = new Field(prefix, Theme.F("Segoe UI", 11f)) { Location = new Point(x, y + 20), Size = new Size(w, 40) };
            f.Input.MaxLength = maxLen;
            if (digits) f.Input.KeyPress += delegate (object s, KeyPressEventArgs e)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
            };
            // A hint only shows while the field is empty.
            if (hint != null) f.Input.PlaceholderText = hint;
            p.Controls.Add(f);
            return f;
        }

        Label SuMsg(Panel p, int y)
        {
            var m = new Label
            {
                Location = new Point(0, y), Size = new Size(W, 40),
                Font = Theme.UI, ForeColor = Theme.Error, BackColor = Theme.Bg, UseMnemonic = false,
            };
            p.Controls.Add(m);
            return m;
        }

        int SuLink(Panel p, string text, int y, Action click)
        {
            var l = new Label
            {
                Text = text, Location = new Point(0, y), AutoSize = true,
                Font = Theme.UI, ForeColor = Theme.Brand, BackColor = Theme.Bg, Cursor = Cursors.Hand,
            };
            l.Click += delegate { if (_suNext.Enabled) click(); };
            p.Controls.Add(l);
            return y + 26;
        }

        void ShowDetails()
        {
            _step = Step.Details;
            if (_signup == null) _signup = new Auth.SignupProfile();
            // A number typed on the sign-in sheet carries over, so it isn't typed twice.
            if (_suPhone.Input.Text.Length == 0)
            {
                string carry = Register.NormalizeMobile(_phoneBox.Input.Text);
                if (carry.Length == 10) _suPhone.Input.Text = carry;
            }
            ShowSignupPage(_suDetails, _suNext);
            Say("");
            (_suName.Input.Text.Length == 0 ? _suName
             : _suPhone.Input.Text.Length == 0 ? _suPhone : _suName).Input.Focus();
        }

        /// The page order: Details → Skill → Code. The code is only sent once both pages are filled in.
        void ShowSkill()
        {
            _step = Step.Skill;
            ShowSignupPage(_suSkill, _suCreate);
            Say("");
            foreach (SkillOption o in _suSkills) if (o.Selected) o.Focus();
        }

        /// Swaps the body for a signup page and makes the window hug it. A page that's still taller than the
        /// screen scrolls inside (the host's AutoScroll), so nothing ever hangs past the bottom.
        void ShowSignupPage(Panel page, ToolButton accept)
        {
            // Any running resend countdown belonged to the code screen this page is replacing.
            _resendTimer.Stop();
            _body.Visible = false;
            _suDetails.Visible = page == _suDetails;
            _suSkill.Visible   = page == _suSkill;
            _suHost.Visible    = true;
            _suHost.AutoScrollPosition = new Point(0, 0);   // a fresh page starts at its top
            AcceptButton = accept;
            if (_baseClient.IsEmpty) return;

            // A page taller than the screen scrolls inside its host, which then needs room for its scrollbar.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            int frame  = _body.Top;
            int chrome = Height - ClientSize.Height;                  // title bar, borders, status etc.
            int avail  = work.Height - chrome - frame * 2;            // on-screen if the window uses it all
            bool scroll = page.Height > avail;
            _suHost.Size = new Size(_body.Width + (scroll ? SystemInformation.VerticalScrollBarWidth : 0),
                                    Math.Min(page.Height, avail));
            ClientSize = new Size(_baseClient.Width + (scroll ? SystemInformation.VerticalScrollBarWidth : 0),
                                  _suHost.Top + _suHost.Height + frame);
            KeepOnScreen();
        }

        void ShowBody()
        {
            _suHost.Visible = false;
            _body.Visible = true;
            AcceptButton = _go;
            if (_baseClient.IsEmpty || ClientSize == _baseClient) return;
            ClientSize = _baseClient;
            KeepOnScreen();                                   // on a short laptop screen the form is taller
                                                              // than the screen, so the account links hang off
                                                              // the bottom until it's pulled back up
        }

        /// <summary>Moves the window wholly onto the working area, so a window taller than the screen
        /// (the long Details form) or wider than it doesn't end up with its top or right side off-screen.</summary>
        void KeepOnScreen()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            int top = Top, left = Left;
            if (Bottom > work.Bottom) top  = work.Bottom - Height;
            if (top  < work.Top)      top  = work.Top;
            if (Right  > work.Right)  left = work.Right - Width;
            Location = new Point(Math.Max(work.Left, left), top);
        }

        void DetailsNext()
        {
            Country country = _suCountry.SelectedItem as Country ?? Countries.India;
            string phone;
            if (country.IsIndia)
            {
                phone = Register.NormalizeMobile(_suPhone.Input.Text);
                if (phone.Length != 10) { Say("Enter your 10-digit mobile number.", true); _suPhone.Input.Focus(); return; }
            }
            else
            {
                if (!Countries.IsValidPhoneFor(country, _suPhone.Input.Text))
                { Say("Enter a valid " + country.Name + " mobile number.", true); _suPhone.Input.Focus(); return; }
                phone = Countries.PhoneForCountry(country, _suPhone.Input.Text);
                string email = _suEmail.Input.Text.Trim();
                if (!LooksLikeEmail(email))
                { Say("Enter a valid email — the code is sent there for numbers outside India.", true); _suEmail.Input.Focus(); return; }
                _signup.Email = email;
            }
            _signup.CountryIso = country.Iso;
            int.TryParse(_suAge.Input.Text.Trim(), out int age);
            _signup.Name     = _suName.Input.Text.Trim();
            _signup.Age      = age;
            _signup.ShopName = _suShop.Input.Text.Trim();
            _signup.Street   = _suStreet.Input.Text.Trim();
            _signup.City     = _suCity.Input.Text.Trim();
            _signup.Pincode  = _suPin.Input.Text.Trim();

            string problem = _signup.DetailsProblem();
            if (problem != null)
            {
                Say(problem, true);
                ((_signup.Name.Length < 2 ? _suName
                  : age < 18 || age > 100 ? _suAge
                  : _signup.ShopName.Length == 0 ? _suShop
                  : _signup.Street.Length == 0 ? _suStreet
                  : _signup.City.Length == 0 ? _suCity : _suPin)).Input.Focus();
                return;
            }

            _phone = phone;
            _loginCountry = country;
            ShowSkill();
        }

        /// <summary>Page 2's Create account — THIS is where the code goes, after the profile's pages.</summary>
        void CreateAccount()
        {
            string skill = null;
            foreach (SkillOption o in _suSkills) if (o.Selected) skill = o.Value;
            if (skill == null) { Say("Please select your TV repair skill level.", true); return; }
            if (!_suLegal.Checked) { Say("Please accept the Privacy Policy and Terms & Conditions to continue.", true); _suLegal.Focus(); return; }

            _signup.SkillLevel = skill;
            _signup.LegalAcceptedUtc = DateTime.UtcNow;
            string problem = _signup.Problem();
            if (problem != null) { Say(problem, true); return; }
            SendCode();
        }

        void ShowPhone()
        {
            _signup = null;            // a later account starts from scratch
            ShowBody();
            _step = Step.Phone;
            _title.Text = "Sign in";
            _sub.Text   = "Use the mobile number of your BRASALIA account (the same as the mobile app). We'll send a 6-digit code by SMS.";

            _fieldLbl.Text    = "Mobile number";
            _fieldLbl.Visible = _phoneBox.Visible = _country.Visible = true;   // picker above the box
            _codeBox.Visible  = false;
            _go.Text = "Continue"; _go.Enabled = true;

            _resendTimer.Stop();
            _resend.Visible = _change.Visible = false;
            _create.Text    = "New to BRASALIA?  Create an account";
            _create.Visible = true;
            Say("");
        }

        void ShowCode(bool test)
        {
            ShowBody();
            _step = Step.Code;
            _title.Text = "Enter the code";
            _sub.Text   = _byEmail
                ? "We emailed a 6-digit code — check your inbox and the spam folder."
                : _phone.StartsWith("+")
                ? "We sent a 6-digit code to " + _phone + "."
                : "We sent a 6-digit code to +91 " + _phone.Substring(0, 5) + " " + _phone.Substring(5) + ".";

            _fieldLbl.Text    = "Verification code";
            _fieldLbl.Visible = true;
            _phoneBox.Visible = _country.Visible = false;
            _codeBox.Visible  = true;
            _codeBox.Input.Text = "";
            _go.Text = _signup != null ? "Verify and create account" : "Verify and sign in";
            _go.Enabled = true;
            _create.Visible = false;
            _change.Text = _signup != null ? "Edit details" : "Change number";
            _resend.Visible = _change.Visible = true;

            _resendLeft = 30;             // mirrors the app's 30-second cool-down between code requests
            _resendTimer.Start();
            UpdateResend();

            Say(test ? "Test number - enter the test code." : "");
            _codeBox.Input.Focus();
        }

        void ShowBlocked(string why)
        {
            ShowBody();
            _step = Step.Blocked;
            _create.Visible = false;
            // The account already exists when this happens, so it must NOT read as
            // 'you don't have an account yet'. The last reason picks the wording.
            switch (Register.LastReason)
            {
                case "device_conflict": _title.Text = "Signed in on another PC"; _sub.Text = "Each number works on one PC at a time. Log out on the other PC (Profile › Log out), then sign in here."; break;
                case "blocked":         _title.Text = "Account blocked"; _sub.Text = "This account can't sign in. Contact BRASALIA support."; break;
                case "rate_limited": case "otp_required": case "bad_otp":
                                        _title.Text = "Couldn't sign in"; _sub.Text = "Please try again in a little while."; break;
                default:                _title.Text = _signup != null ? "Account created" : "Couldn't sign in";
                                        _sub.Text   = _signup != null
                                            ? "Your BRASALIA account is ready, but signing in on this PC didn't work. Please sign in again."
                                            : "Please try again in a little while, or contact BRASALIA support."; break;
            }
            _fieldLbl.Visible = _phoneBox.Visible = _codeBox.Visible = false;
            _go.Text    = _signup != null ? "Back to sign in" : "Use another number";
            if (_signup != null) why = "";       // the account exists — don't pile a hard-NO on top of it
            _go.Enabled = true;
            _resendTimer.Stop();
            _resend.Visible = _change.Visible = false;
            Say(why ?? "", true);
        }

        void UpdateResend()
        {
            _resend.Text = _resendLeft > 0
                ? "Resend code in " + _resendLeft + " s"
                : "Resend code";
            _resend.ForeColor = _resendLeft > 0 ? Theme.FgDim : Theme.Brand;
            _resend.Cursor    = _resendLeft > 0 ? Cursors.Default : Cursors.Hand;
        }

        void Say(string text, bool bad = false)
        {
            // The signup pages carry their own message line; the primary sign-in sheet keeps `_msg`.
            // So a message appears where the customer is looking — on the page they're on.
            Label target = _step == Step.Details ? _suMsg1
                         : _step == Step.Skill   ? _suMsg2 : _msg;
            target.Text = text ?? "";
            target.ForeColor = bad ? Theme.Error : Theme.Muted;
        }

        void Busy(bool on, string text)
        {
            bool e = !on;
            _go.Enabled     = e;
            _suNext.Enabled = e; _suCreate.Enabled = e;
            _phoneBox.Input.Enabled = _codeBox.Input.Enabled = e;
            foreach (var f in new[] { _suName, _suPhone, _suAge, _suShop, _suStreet, _suCity, _suPin }) f.Input.Enabled = e;
            foreach (SkillOption o in _suSkills) o.Enabled = e;
            _suLegal.Enabled = e;
            if (text != null) Say(text);
        }

        // ---- actions ---------------------------------------------------------------------------

        void Go()
        {
            if (_step == Step.Phone) { SendCode(); return; }
            if (_step == Step.Code)  { Verify();   return; }
            if (_step == Step.Details) { DetailsNext(); return; }
            if (_step == Step.Skill)   { CreateAccount(); return; }
            if (_step == Step.Exists)  { LoginExisting(); return; }

            // Blocked: back to the start.
            Auth.SignOut();
            ShowPhone();
            _phoneBox.Input.Text = "";
            _phoneBox.Input.Focus();
        }

        /// <summary>The box reads as the chosen country's prefix + number, and only takes that many
        /// digits — enforced while typing, rather than a message after pressing something.</summary>
        void OnCountryChanged()
        {
            Country c = _country.SelectedItem as Country ?? Countries.India;
            _phoneBox.SetPrefix("+" + c.Dial);
            _phoneBox.Input.MaxLength = Countries.MaxTypedDigits(c);
        }

        void OnSuCountryChanged()
        {
            Country c = _suCountry.SelectedItem as Country ?? Countries.India;
            _suPhone.SetPrefix("+" + c.Dial);
            _suPhone.Input.MaxLength = Countries.MaxTypedDigits(c);
        }

        static bool LooksLikeEmail(string s) =>
            Regex.IsMatch((s ?? "").Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

        void SendCode()
        {
            if (_step == Step.Phone)
            {
                Country country = _country.SelectedItem as Country ?? Countries.India;
                if (country.IsIndia)
                {
                    string np = Register.NormalizeMobile(_phoneBox.Input.Text);
                    if (np.Length != 10) { Say("Enter your 10-digit mobile number.", true); return; }
                    _phone = np;
                }
                else
                {
                    if (!Countries.IsValidPhoneFor(country, _phoneBox.Input.Text))
                    { Say("Enter a valid " + country.Name + " mobile number.", true); return; }
                    _phone = Countries.PhoneForCountry(country, _phoneBox.Input.Text);
                }
                _loginCountry = country;
            }
            // A signup asks for a signup code; everything else is a login.
            string purpose = _signup != null ? "signup" : "login";

            Busy(true, "Sending the code…");
            Auth.SendCodeAsync(_phone, purpose, _loginCountry,
                               _signup != null ? _signup.Email : null,
                               _signup != null ? _signup.Name  : null).ContinueWith(t => Ui(delegate
            {
                Busy(false, null);
                var result = t.IsFaulted
                    ? new Auth.Result { Error = t.Exception.GetBaseException().Message, Network = true }
                    : t.Result;

                if (!result.Ok)
                {
                    if (result.Code == "already_registered") { SwitchToSignIn(); return; }   // signup, number taken
                    Say(Friendly(result), true);
                    return;
                }
                _reqId    = result.ReqId;
                _byEmail  = result.ByEmail;
                ShowCode(result.Test);
            }));
        }

        /// <summary>The number has an account — swap the form for the sign-in question it can still answer.</summary>
        void SwitchToSignIn()
        {
            string phone = _phone;
            ShowBody();
            _step = Step.Exists;
            _title.Text = "You already have an account";
            _sub.Text   = (phone.StartsWith("+") ? phone : "+91 " + phone.Substring(0, 5) + " " + phone.Substring(5))
                        + " is already registered with BRASALIA (maybe in the mobile app). Would you like to log in with it?";
            _fieldLbl.Visible = _phoneBox.Visible = _codeBox.Visible = false;
            _resendTimer.Stop();
            _resend.Visible = _change.Visible = false;

            _go.Text    = "Log in with this number";
            _go.Enabled = true;
            _create.Text    = "Use a different number";
            _create.Visible = true;

            Say("Your account and details stay the same - nothing is created twice.");
            _go.Focus();
        }

        /// <summary>Back to the sign-in code step for the number they already have an account with.</summary>
        void LoginExisting()
        {
            Country country = _loginCountry;
            string phone = country.IsIndia || _signup == null ? _phone : _suPhone.Input.Text;
            ShowPhone();
            _country.SelectedItem = country;
            _phoneBox.Input.Text = phone;
            SendCode();
        }

        void Verify()
        {
            string code = _codeBox.Input.Text.Trim();
            if (code.Length < 4)
            { Say("Enter the 6-digit code from the SMS.", true); return; }

            Busy(true, _signup != null ? "Creating your account…" : "Checking the code…");

            string phone = _phone;
            string reqId = _reqId;

            Auth.SignupProfile signup = _signup;
            System.Threading.Tasks.Task.Run(async () =>
            {
                var r = await Auth.VerifyCodeAsync(phone, code, reqId, signup).ConfigureAwait(false);
                if (!r.Ok) return Tuple.Create(r, (string)null, false);
                // The verified number is what this PC accepts as the signed-in identity.
                string reason;
                bool accepted = Register.AcceptLogin(phone, out reason);
                return Tuple.Create(r, reason, accepted);
            })
            .ContinueWith(t => Ui(delegate
            {
                Busy(false, null);

                if (t.IsFaulted)
                { Say("Something went wrong: " + t.Exception.GetBaseException().Message, true); return; }

                var r = t.Result;
                if (!r.Item1.Ok)
                {
                    if (r.Item1.Code == "already_registered") { SwitchToSignIn(); return; }   // signed up minutes earlier
                    Say(Friendly(r.Item1), true);
                    _codeBox.Input.SelectAll(); _codeBox.Input.Focus();
                    return;
                }
                if (!r.Item3)                      // the code was right, but this PC can't sign in
                { ShowBlocked(r.Item2); return; }

                DialogResult = DialogResult.OK;
                Close();
            }));
        }

        static string Friendly(Auth.Result r)
        {
            if (r.Network) return "Couldn't reach the BRASALIA server. Check the internet connection and try again.";
            if (r.NotRegistered || r.Code == "not_registered")
                return "This number doesn't have an BRASALIA account yet. Click \"Create an account\" below to sign up.";
            if (r.Code == "already_registered") return "This number already has an BRASALIA account - sign in with it.";
            if (r.Code == "blocked") return "This account is blocked. Contact BRASALIA support.";
            if (r.Code == "rate_limited") return "Too many attempts. Please wait a while, then try again.";
            if (r.Code == "send_failed") return "The SMS couldn't be sent. Please try again in a minute.";
            if (!string.IsNullOrEmpty(r.Error)) return r.Error;
            return "That didn't work. Try again.";
        }

        /// <summary>Run <paramref name="a"/> on the UI thread, unless the window has already gone away.</summary>
        void Ui(Action a)
        {
            if (IsDisposed) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        /// <summary>One of the signup page's skill-level choices, painted as a card with a radio dot.</summary>
        class SkillOption : Control
        {
            public readonly string Value;          // the API's stored code (basic | …) — not the display title
            readonly string _title, _desc;
            bool _selected;

            public SkillOption(string value, string title, string desc)
            {
                Value = value; _title = title; _desc = desc;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                       | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                       | ControlStyles.Selectable, true);   // Selectable: Space/arrow keys work
                BackColor = Theme.Bg;
                Cursor = Cursors.Hand;
                TabStop = true;
                AccessibleRole = AccessibleRole.RadioButton;
                AccessibleName = title;
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
            }

            protected override void OnGotFocus(EventArgs e)  { base.OnGotFocus(e); Invalidate(); }
            protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); }    // a clicked choice is also the keyboard focus

            public bool Selected
            {
                get { return _selected; }
                set { if (_selected == value) return; _selected = value; Invalidate(); }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Theme.Bg);
                // Card, with the brand-green ring on the chosen one — so the selection reads at a glance.
                using (GraphicsPath card = Clr.Round(new Rectangle(0, 0, Width - 1, Height - 1), 8))
                {
                    using (var fill = new SolidBrush(Theme.HexBg)) g.FillPath(fill, card);
                    // A thin brand ring marks the selected one and shows keyboard focus on the others.
                    bool hot = _selected || Focused;
                    using (var ring = new Pen(hot ? Theme.Brand : Theme.BorderLite, hot ? 1.6f : 1f)) g.DrawPath(ring, card);
                }

                // The radio dot.
                int d = Math.Max(12, Height * 30 / 100), cx = Height * 28 / 100, cy = (Height - d) / 2;
                using (var ring = new Pen(_selected ? Theme.Brand : Theme.Muted, 1.6f)) g.DrawEllipse(ring, cx, cy, d, d);
                if (_selected)
                {
                    int pad = Math.Max(3, d / 4);
                    using (var dot = new SolidBrush(Theme.Brand)) g.FillEllipse(dot, cx + pad, cy + pad, d - pad * 2, d - pad * 2);
                }

                int tx = cx + d + cx, tw = Width - tx - cx;
                TextRenderer.DrawText(g, _title, Theme.UIBold, new Rectangle(tx, 0, tw, Height / 2 + 1),
                    Theme.Fg, TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, _desc, Theme.Small, new Rectangle(tx, Height / 2 + 1, tw, Height / 2 - 1),
                    Theme.Muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// A rounded text field with an optional fixed prefix (e.g. +91).
        /// </summary>
        public class Field : Panel
        {
            public readonly HintTextBox Input;
            readonly Label _prefix;

            public Field(string prefix, Font font)
            {
                BackColor = Theme.HexBg;
                DoubleBuffered = true;
                Padding = new Padding(14, 0, 14, 0);

                Input = new HintTextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = Theme.HexBg, ForeColor = Theme.Fg,
                    Font = font,
                };
                Controls.Add(Input);

                if (prefix != null)
                {
                    _prefix = new Label
                    {
                        Text = prefix, AutoSize = true,
                        Font = font, ForeColor = Theme.Muted, BackColor = Theme.HexBg,
                    };
                    Controls.Add(_prefix);
                }

                Input.GotFocus  += delegate { Invalidate(); };
                Input.LostFocus += delegate { Invalidate(); };
                Click           += delegate { Input.Focus(); };
            }

            /// <summary>Swap the prefix shown before the number (countries other than India).</summary>
            public void SetPrefix(string text)
            {
                if (_prefix == null) return;
                _prefix.Text = text ?? "";
                PerformLayout();
                Invalidate();
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                if (Input == null) return;

                int x = Padding.Left;
                if (_prefix != null)
                {
                    _prefix.Location = new Point(x, (Height - _prefix.Height) / 2);
                    x = _prefix.Right + 8;
                }
                Input.Location = new Point(x, (Height - Input.Height) / 2);
                Input.Width = Math.Max(10, Width - x - Padding.Right);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath p = Clr.Round(new Rectangle(0, 0, Width - 1, Height - 1), 8))
                using (Pen b = new Pen(Input.Focused ? Theme.Brand : Theme.BorderLite, Input.Focused ? 1.6f : 1f))
                    g.DrawPath(b, p);
            }
        }

        /// <summary>net48 has no TextBox.PlaceholderText: a dim label inside the box, shown while it's empty.</summary>
        public class HintTextBox : TextBox
        {
            Label _hint;
            public string PlaceholderText
            {
                get { return _hint?.Text; }
                set
                {
                    if (_hint == null) { _hint = new Label { AutoSize = true, Location = Point.Empty, ForeColor = Theme.FgDim, Cursor = Cursors.IBeam }; _hint.Click += delegate { Focus(); }; Controls.Add(_hint); }
                    _hint.Text = value; _hint.Font = Font; _hint.BackColor = BackColor; _hint.Visible = TextLength == 0;
                }
            }
            protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (_hint != null) _hint.Visible = TextLength == 0; }
        }
    }
}
