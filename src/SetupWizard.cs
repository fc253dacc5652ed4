/*
 * Runs a two-step first-run dialog over the launcher form: step 0 picks a language, and step 1
 * picks a skin and sets three options. Each choice is written straight into the parent form's
 * fields. Each click rebuilds the current step through ShowStep, so the highlights and translated
 * texts follow the new value. Finishing clears the parent's first-run flag, saves its settings and
 * returns OK. The texts come from the parent's indexed string table, and the paint handler draws a
 * faint hex grid and a double border in the active skin's accent colors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaltaBex
{
    internal class SetupWizard : Form
    {
        /// <summary>
        /// Language codes are kept in the same order as the labels and as each skin's Names array,
        /// which BuildThemeAndOptionsStep indexes from 0 to 3.
        /// </summary>
        internal static readonly string[] _langCodes = { "en", "jp", "kr", "zh" };
        private readonly string[] _langLabels = { "English", "日本語", "한국어", "中文" };
        private readonly LauncherForm _parent;
        /// <summary>
        /// The value is 0 on the language step and 1 on the skin and options step. OnNext finishes
        /// once it is 1.
        /// </summary>
        private int _step;

        private Panel _pnlSteps;
        private Button _btnNext;
        private Label _lblTitle;
        private Label _lblSub;
        private Label _lblNote;
        private System.Drawing.Color _btnBorderColor = System.Drawing.Color.FromArgb(195, 155, 60);

        public SetupWizard(LauncherForm parent)
        {
            _parent = parent;

            // The wizard always starts from skin 0, so the parent's image, background and paint
            // are reset to match the highlighted button.
            if (_parent._skinIndex != 0)
            {
                _parent._skinIndex = 0;
                _parent.LoadCharImage();
                _parent.BackColor = LauncherForm.Skins[0].Bg;
                _parent.Invalidate();
            }

            // The form is borderless, so it has no title bar or close box, and OnWizardPaint draws
            // its border.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(420, 320);
            BackColor = System.Drawing.Color.FromArgb(10, 8, 4);
            ShowInTaskbar = false;
            Build();
            ShowStep(0);
        }

        private string T(int i) { return _parent.T(i); }

        private void Build()
        {
            Paint += OnWizardPaint;

            _lblTitle = new Label
            {
                AutoSize = false,
                Width = 380,
                Height = 28,
                Location = new System.Drawing.Point(20, 18),
                Font = new System.Drawing.Font("ARIALUNI", 13, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(240, 205, 110),
                BackColor = System.Drawing.Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            Controls.Add(_lblTitle);

            _lblSub = new Label
            {
                AutoSize = false,
                Width = 380,
                Height = 20,
                Location = new System.Drawing.Point(20, 50),
                Font = new System.Drawing.Font("Arial", 8.5f),
                ForeColor = System.Drawing.Color.FromArgb(130, 110, 70),
                BackColor = System.Drawing.Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            Controls.Add(_lblSub);

            var sep = new Panel
            {
                Location = new System.Drawing.Point(20, 74),
                Size = new System.Drawing.Size(380, 1),
                BackColor = System.Drawing.Color.FromArgb(50, 195, 155, 60)
            };
            Controls.Add(sep);

            _pnlSteps = new Panel
            {
                Location = new System.Drawing.Point(20, 82),
                Size = new System.Drawing.Size(380, 180),
                BackColor = System.Drawing.Color.Transparent
            };
            Controls.Add(_pnlSteps);

            _lblNote = new Label
            {
                AutoSize = false,
                Width = 380,
                Height = 18,
                Location = new System.Drawing.Point(20, 268),
                Font = new System.Drawing.Font("Arial", 7.5f, FontStyle.Italic),
                ForeColor = System.Drawing.Color.FromArgb(70, 55, 30),
                BackColor = System.Drawing.Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            Controls.Add(_lblNote);

            // The button starts in the default gold colors. Picking a skin recolors it to that
            // skin's accent.
            _btnNext = new Button
            {
                Size = new System.Drawing.Size(100, 26),
                Location = new System.Drawing.Point(160, 286),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(35, 195, 155, 60),
                ForeColor = System.Drawing.Color.FromArgb(195, 155, 60),
                Font = new System.Drawing.Font("Arial", 8.5f, FontStyle.Bold),
                Cursor = _parent._curHover ?? Cursors.Hand
            };
            _btnNext.FlatAppearance.BorderSize = 0;
            _btnNext.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(35, 195, 155, 60);
            _btnNext.Click += OnNext;
            Controls.Add(_btnNext);

            SetWizardCursors(this);
        }

        private void OnWizardPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            var p = LauncherForm.Skins[_parent._skinIndex];

            // Painting is clipped to the form minus every visible child that is not a Label, so
            // the grid is not drawn over buttons or panels. Labels stay inside the clip.
            using var region = new Region(new System.Drawing.Rectangle(0, 0, Width, Height));
            foreach (Control c in Controls)
            {
                if (c.Visible && c is not Label)
                    region.Exclude(c.Bounds);
            }
            g.SetClip(region, CombineMode.Replace);

            float hexSize = 28f;
            // This is a pointy-top hex grid. The horizontal pitch is 28 × √3/2 ≈ 24.25 and the
            // vertical pitch is 28 × 0.75 = 21, with odd rows shifted half a pitch. For 420×320
            // that gives (int)(420/24.25)+2 = 19 columns and (int)(320/21)+2 = 17 rows, and the
            // extra two cover the partial cells at the edges.
            float dx = hexSize * 0.8660254f;
            float dy = hexSize * 0.75f;
            // An alpha of 8 out of 255 keeps the grid barely visible.
            using var hexPen = new Pen(Color.FromArgb(8, p.Accent.R, p.Accent.G, p.Accent.B), 0.8f);

            int cols = (int)(Width / dx) + 2;
            int rows = (int)(Height / dy) + 2;
            for (int row = 0; row < rows; row++)
            {
                float cy = row * dy;
                float cx = (row % 2 == 0) ? 0 : dx / 2;
                for (int col = 0; col < cols; col++)
                {
                    float hx = col * dx + cx;
                    var pts = new[]
                    {
                        new System.Drawing.PointF(hx, cy - hexSize/2),
                        new System.Drawing.PointF(hx + dx/2, cy - hexSize/4),
                        new System.Drawing.PointF(hx + dx/2, cy + hexSize/4),
                        new System.Drawing.PointF(hx, cy + hexSize/2),
                        new System.Drawing.PointF(hx - dx/2, cy + hexSize/4),
                        new System.Drawing.PointF(hx - dx/2, cy - hexSize/4)
                    };
                    g.DrawPolygon(hexPen, pts);
                }
            }
            // The clip is reset so the border below covers the whole form, including edges next to
            // child controls.
            g.ResetClip();

            using var border = new Pen(p.Accent, 1.5f);
            using var soft = new Pen(Color.FromArgb(40, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B), 1f);
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            // The faint second line sits 2 pixels inside the 1.5-pixel accent border.
            g.DrawRectangle(soft, 2, 2, Width - 5, Height - 5);
        }

        /// <summary>
        /// Recursively gives the form and every descendant the parent's default cursor, or the
        /// arrow when there is none. This replaces the hand cursor set when a button is built.
        /// </summary>
        private void SetWizardCursors(Control ctrl)
        {
            ctrl.Cursor = _parent._curDefault ?? Cursors.Default;
            foreach (Control child in ctrl.Controls)
                SetWizardCursors(child);
        }

        private void ShowStep(int step)
        {
            _step = step;
            // Cleared controls keep their window handles and their own fonts until disposed. The
            // divider has no font of its own and shows the panel's, which stays.
            var oldControls = new Control[_pnlSteps.Controls.Count];
            // The controls are copied out first because Clear empties the collection they are then
            // disposed from.
            _pnlSteps.Controls.CopyTo(oldControls, 0);
            var oldFonts = Array.ConvertAll(oldControls, c => c.Font);
            _pnlSteps.Controls.Clear();
            for (int i = 0; i < oldControls.Length; i++)
            {
                oldControls[i].Dispose();
                if (oldFonts[i] != _pnlSteps.Font) oldFonts[i].Dispose();
            }

            _lblTitle.Text = T(35);
            _lblNote.Text = T(39);

            if (step == 0)
                BuildLangStep();
            else
                BuildThemeAndOptionsStep();

            // The first step shows an arrow, and the last shows the translated finish text.
            _btnNext.Text = step < 1 ? "▶" : T(40);

            // This runs again because the new step's controls were created after the previous
            // pass.
            SetWizardCursors(this);
        }

        private void BuildLangStep()
        {
            _lblSub.Text = T(36);
            int y = 10;

            for (int i = 0; i < _langLabels.Length; i++)
            {
                int idx = i;
                bool selected = _parent._currentLang == _langCodes[i];

                var btn = new Button
                {
                    Text = _langLabels[i],
                    Size = new System.Drawing.Size(360, 34),
                    Location = new System.Drawing.Point(10, y),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = selected ? System.Drawing.Color.FromArgb(50, 195, 155, 60) : System.Drawing.Color.FromArgb(15, 195, 155, 60),
                    ForeColor = selected ? System.Drawing.Color.FromArgb(240, 205, 110) : System.Drawing.Color.FromArgb(130, 110, 70),
                    Font = new System.Drawing.Font("Arial", 9f, selected ? FontStyle.Bold : FontStyle.Regular),
                    Cursor = Cursors.Hand,
                    Tag = idx
                };
                btn.FlatAppearance.BorderColor = selected ? System.Drawing.Color.FromArgb(195, 155, 60) : System.Drawing.Color.FromArgb(50, 195, 155, 60);
                btn.FlatAppearance.BorderSize = 1;
                // idx is a fresh copy in each iteration, so every handler keeps its own index.
                // Choosing a language rebuilds step 0, which retranslates the title, subtitle and
                // note through T and moves the highlight.
                btn.Click += (s, e) => { _parent._currentLang = _langCodes[idx]; ShowStep(0); };
                _pnlSteps.Controls.Add(btn);
                // Buttons are 34 high on a 38-pixel pitch, so y = 10, 48, 86, 124, and the last
                // ends at 158 inside the 180-pixel panel.
                y += 38;
            }
        }

        private void BuildThemeAndOptionsStep()
        {
            _lblSub.Text = T(37);
            int x = 10, y = 4;

            for (int i = 0; i < LauncherForm.Skins.Length; i++)
            {
                int idx = i;
                bool selected = _parent._skinIndex == i;
                var p = LauncherForm.Skins[i];
                // Maps the language code to its index in each skin's Names, in the same order as
                // _langCodes. A skin with no Names, or with a null entry there, falls back to its
                // Name.
                int skinLangIdx = _parent._currentLang switch { "jp" => 1, "kr" => 2, "zh" => 3, _ => 0 };
                var skinName = p.Names?[skinLangIdx] ?? p.Name;
                var btn = new Button
                {
                    Text = skinName,
                    Size = new System.Drawing.Size(170, 30),
                    Location = new System.Drawing.Point(x, y),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = selected ? System.Drawing.Color.FromArgb(60, p.Accent.R, p.Accent.G, p.Accent.B) : System.Drawing.Color.FromArgb(15, p.Accent.R, p.Accent.G, p.Accent.B),
                    ForeColor = selected ? p.AccentLight : p.AccentDark,
                    Font = new System.Drawing.Font("Arial", 9f, selected ? FontStyle.Bold : FontStyle.Regular),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = selected ? p.Accent : System.Drawing.Color.FromArgb(50, p.Accent.R, p.Accent.G, p.Accent.B);
                btn.FlatAppearance.BorderSize = 1;
                btn.Click += (s, e) =>
                {
                    // Applies the skin on the parent and recolors the fixed controls, which are
                    // not rebuilt. It then rebuilds step 1 so the highlight moves, and repaints so
                    // the grid and border take the new accent.
                    _parent.SetSkin(idx);
                    _btnBorderColor = p.Accent;
                    _btnNext.ForeColor = p.Accent;
                    _btnNext.BackColor = Color.FromArgb(35, p.Accent.R, p.Accent.G, p.Accent.B);
                    _lblTitle.ForeColor = p.AccentLight;
                    ShowStep(1);
                    Invalidate();
                };
                _pnlSteps.Controls.Add(btn);
                // Skins fill two columns. x goes from 10 to 195, and then 380 > 200 resets it to
                // 10 and moves down 34.
                x += 185;
                if (x > 200) { x = 10; y += 34; }
            }

            y += 38;

            var lblOptions = new Label { Text = T(41), Location = new System.Drawing.Point(10, y), Size = new System.Drawing.Size(360, 16), Font = new System.Drawing.Font("Arial", 7.5f, FontStyle.Bold), ForeColor = Color.FromArgb(80, 195, 155, 60), BackColor = Color.Transparent };
            _pnlSteps.Controls.Add(lblOptions);
            y += 18;
            var div = new Panel { Location = new System.Drawing.Point(10, y), Size = new System.Drawing.Size(360, 1), BackColor = Color.FromArgb(30, 195, 155, 60) };
            _pnlSteps.Controls.Add(div);
            y += 8;

            // Each option pairs its text, the parent's current value and a setter. Ticking a box
            // writes the parent's field at once, but saving waits for OnNext.
            var checks = new[]
            {
                (Label: T(2), Checked: _parent._windowMode, Set: (Action<bool>)(v => _parent._windowMode = v)),
                (Label: T(6), Checked: _parent._netStatus, Set: (Action<bool>)(v => _parent._netStatus = v)),
                (Label: "Compatibility Mode (legacy DirectX 8)", Checked: _parent._compatMode, Set: (Action<bool>)(v => _parent._compatMode = v))
            };

            foreach (var (label, isChecked, set) in checks)
            {
                var chk = new CheckBox
                {
                    Text = label,
                    Checked = isChecked,
                    Location = new System.Drawing.Point(20, y),
                    Size = new System.Drawing.Size(340, 24),
                    Font = new System.Drawing.Font("Arial", 9f),
                    ForeColor = Color.FromArgb(160, 140, 90),
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand
                };
                // chk is a new variable in each iteration, so every handler reads its own box.
                chk.CheckedChanged += (s, e) => set(chk.Checked);
                _pnlSteps.Controls.Add(chk);
                y += 26;
            }
        }

        private void OnNext(object sender, EventArgs e)
        {
            if (_step < 1) { ShowStep(_step + 1); return; }
            // On the last step this clears the parent's first-run flag, saves, refreshes the
            // parent's cursors and closes with OK, in that order.
            _parent._firstRun = false;
            _parent.SaveSettings();
            _parent.ApplyCursorsToControls();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
