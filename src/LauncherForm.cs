/*
 * Builds the launcher window and runs its one action. The constructor reads settings.ini into the
 * internal fields, creates the status label and Start button, adds a patch-notes browser only when
 * its runtime is present, and then colours, labels and sets cursors on every control. On first
 * show with _firstRun set, it opens SetupWizard modally over itself; the wizard edits those same
 * fields, and the window is relabelled afterwards. Start merges the patch folder into data.pak,
 * writes the compatibility choice into dgVoodoo.conf, launches Game.exe with switches taken from
 * the settings and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace RaltaBex
{
    /// <summary>
    /// The launcher's main window: character art, patch notes, the status line and Start. Its
    /// settings fields are written straight by SetupWizard.
    /// </summary>
    internal class LauncherForm : Form
    {
        /// <summary>
        /// One colour set. SetSkin paints the form with Bg, the Start button's text, border and
        /// faint fill with Accent, and the status text with AccentLight.
        /// </summary>
        internal sealed class Skin
        {
            public string Name;
            /// <summary>
            /// Optional, in en/jp/kr/zh order; without it the wizard shows Name.
            /// </summary>
            public string[] Names;
            public Color Bg, Accent, AccentLight, AccentDark;
        }

        // Two skins: the wizard's panel fits exactly one row of two. Skin 0's colours are the
        // ones the wizard hard-codes.
        internal static readonly Skin[] Skins =
        {
            new Skin
            {
                Name = "Gold",
                Names = new[] { "Gold", "ゴールド", "골드", "金色" },
                Bg = Color.FromArgb(10, 8, 4),
                Accent = Color.FromArgb(195, 155, 60),
                AccentLight = Color.FromArgb(240, 205, 110),
                AccentDark = Color.FromArgb(130, 110, 70)
            },
            new Skin
            {
                Name = "Azure",
                Bg = Color.FromArgb(4, 8, 14),
                Accent = Color.FromArgb(60, 140, 200),
                AccentLight = Color.FromArgb(120, 190, 240),
                AccentDark = Color.FromArgb(60, 90, 120)
            }
        };

        /// <summary>
        /// Each of these names is combined with _baseDir, the executable's folder, so the
        /// launcher's files are found there whatever the current directory is.
        /// </summary>
        private const string SETTINGS_FILE = "settings.ini";
        private const string PAK_FILE = "data.pak";
        private const string PATCH_FOLDER = "patch";
        private const string GAME_EXE = "Game.exe";
        private const string PATCH_NOTES_FILE = "patchnotes.html";

        // Index -> text in the order of SetupWizard._langCodes (en/jp/kr/zh).
        private static readonly Dictionary<int, string[]> _texts = new Dictionary<int, string[]>
        {
            [0] = new[] { "Start", "スタート", "시작", "开始" },
            [1] = new[] { "Graphics: {0}", "グラフィック: {0}", "그래픽: {0}", "显卡: {0}" },
            [2] = new[] { "Window mode", "ウィンドウモード", "창 모드", "窗口模式" },
            [3] = new[] { "{0} file(s) patched", "{0} 個のファイルをパッチしました", "{0}개 파일 패치 완료", "已修补 {0} 个文件" },
            [4] = new[] { "Game.exe not found", "Game.exe が見つかりません", "Game.exe를 찾을 수 없습니다", "找不到 Game.exe" },
            [6] = new[] { "Show network status", "ネットワーク状態を表示", "네트워크 상태 표시", "显示网络状态" },
            [35] = new[] { "Initial Setup", "初期設定", "초기 설정", "初始设置" },
            [36] = new[] { "Choose your language", "言語を選択してください", "언어를 선택하세요", "请选择语言" },
            [37] = new[] { "Choose a skin and options", "スキンとオプションを選択してください", "스킨과 옵션을 선택하세요", "请选择皮肤和选项" },
            [39] = new[] { "Your choices are saved when you finish.", "選択は完了時に保存されます。", "선택은 완료 시 저장됩니다.", "完成时将保存您的选择。" },
            [40] = new[] { "Finish", "完了", "완료", "完成" },
            [41] = new[] { "OPTIONS", "オプション", "옵션", "选项" }
        };

        /// <summary>
        /// Internal so that SetupWizard can write them directly. LoadSettings overwrites the
        /// initial values, and SaveSettings writes them back.
        /// </summary>
        internal int _skinIndex;
        internal string _currentLang = "en";
        internal bool _windowMode;
        internal bool _netStatus;
        internal bool _compatMode;
        /// <summary>
        /// True until a settings file says otherwise, so a folder without settings.ini opens the
        /// wizard on first show.
        /// </summary>
        internal bool _firstRun = true;
        internal Cursor _curDefault;
        internal Cursor _curHover;

        private readonly string _baseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A field initializer, so it runs before the constructor body and before LoadSettings.
        /// With no adapters found the name is "Unknown".
        /// </summary>
        private readonly string _gpuName = GpuDetector.GetPrimaryGpuName();
        private readonly Button _btnStart;
        private readonly Label _lblStatus;
        private Image _charImage;

        public LauncherForm()
        {
            Text = "RaltaBex";
            ClientSize = new Size(760, 480);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Must come before SetSkin below, because it supplies the skin index that SetSkin
            // uses.
            LoadSettings();
            _curDefault = LoadCursor("cursor.cur");
            _curHover = LoadCursor("cursor_hover.cur");

            _lblStatus = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(20, 440),
                Size = new Size(560, 24),
                Font = new Font("Arial", 9f),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_lblStatus);

            _btnStart = new Button
            {
                Location = new Point(600, 436),
                Size = new Size(140, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 10f, FontStyle.Bold)
            };
            _btnStart.Click += OnStart;
            Controls.Add(_btnStart);

            // Without the runtime the control cannot start, and under Mono its first paint ends
            // the process, so the view exists only when the runtime is installed.
            if (WebView2Installer.IsInstalled())
            {
                // _baseDir is absolute, so the combined path becomes a file: URI for the local
                // patchnotes.html.
                var notes = new WebView2 { Location = new Point(280, 20), Size = new Size(460, 400) };
                Controls.Add(notes);
                notes.Source = new Uri(Path.Combine(_baseDir, PATCH_NOTES_FILE));
            }

            // Runs after both controls exist, because SetSkin colours _btnStart and _lblStatus and
            // would fail on null. Cursors are applied last, so that every control added above is
            // covered, the browser included.
            SetSkin(_skinIndex);
            ApplyTexts();
            ApplyCursorsToControls();
        }

        /// <summary>
        /// Looks up the current language's position in SetupWizard._langCodes and uses it as the
        /// column index; an unknown code falls back to column 0, English. For example, "jp" in
        /// en/jp/kr/zh order picks column 1, so T(0) gives "スタート". A key missing from _texts throws
        /// KeyNotFoundException.
        /// </summary>
        internal string T(int i)
        {
            int lang = Array.IndexOf(SetupWizard._langCodes, _currentLang);
            return _texts[i][lang < 0 ? 0 : lang];
        }

        internal void LoadCharImage()
        {
            // Releases the previous image before it is replaced, because SetSkin reloads the image
            // on every skin change.
            _charImage?.Dispose();
            string path = Path.Combine(_baseDir, "char" + _skinIndex + ".png");
            // Skin 1 loads char1.png. A missing file leaves the field null, and OnPaint then draws
            // no character art.
            _charImage = File.Exists(path) ? Image.FromFile(path) : null;
        }

        internal void SetSkin(int index)
        {
            _skinIndex = index;
            LoadCharImage();
            var skin = Skins[index];
            BackColor = skin.Bg;
            _btnStart.ForeColor = skin.Accent;
            // Alpha 35 of 255 gives the button a faint wash of the accent over the form
            // background. For Gold this is (195,155,60) at about 14% opacity.
            _btnStart.BackColor = Color.FromArgb(35, skin.Accent.R, skin.Accent.G, skin.Accent.B);
            _btnStart.FlatAppearance.BorderColor = skin.Accent;
            _lblStatus.ForeColor = skin.AccentLight;
            // Forces a repaint so that the new background and character image show at once.
            Invalidate();
        }

        internal void SaveSettings()
        {
            // Replaces the whole file. Bools are written through bool.ToString as "True" or
            // "False", which bool.Parse in LoadSettings reads back.
            File.WriteAllLines(Path.Combine(_baseDir, SETTINGS_FILE), new[]
            {
                "language=" + _currentLang,
                "skin=" + _skinIndex,
                "windowMode=" + _windowMode,
                "netStatus=" + _netStatus,
                "compatMode=" + _compatMode,
                "firstRun=" + _firstRun
            });
        }

        internal void ApplyCursorsToControls()
        {
            ApplyCursors(this);
        }

        private void ApplyCursors(Control ctrl)
        {
            // ?? binds tighter than ?:, so buttons get the hover cursor or Cursors.Hand, and all
            // other controls get the default cursor or Cursors.Default. The fallbacks cover a
            // cursor file that LoadCursor did not find.
            ctrl.Cursor = ctrl is Button ? _curHover ?? Cursors.Hand : _curDefault ?? Cursors.Default;
            // Recurses through nested containers. Controls added after a call keep their own
            // cursor until ApplyCursorsToControls runs again.
            foreach (Control child in ctrl.Controls)
                ApplyCursors(child);
        }

        private void LoadSettings()
        {
            string path = Path.Combine(_baseDir, SETTINGS_FILE);
            // Without a file, only _compatMode is set; every other field keeps its initial value,
            // including _firstRun = true.
            if (!File.Exists(path))
            {
                // First run: the wizard's compatibility box starts with the GPU's advice.
                _compatMode = GpuDetector.Detect() == GpuDetector.DetectionResult.DisableDgVoodoo;
                return;
            }

            var values = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(path))
            {
                // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c". Lines with no
                // '=', or with '=' first, are skipped. A repeated key keeps its last value, and
                // keys are case-sensitive.
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // A key missing from the file keeps its default.
            string Get(string key, object fallback) => values.TryGetValue(key, out var v) ? v : fallback.ToString();
            _currentLang = Get("language", _currentLang);
            // A non-numeric value throws FormatException out of the constructor. A number outside
            // Skins passes here but throws later, at Skins[index] in SetSkin.
            _skinIndex = int.Parse(Get("skin", _skinIndex));
            // bool.Parse accepts "True" or "false" in any case. Any other text throws.
            _windowMode = bool.Parse(Get("windowMode", _windowMode));
            _netStatus = bool.Parse(Get("netStatus", _netStatus));
            _compatMode = bool.Parse(Get("compatMode", _compatMode));
            _firstRun = bool.Parse(Get("firstRun", _firstRun));
        }

        private Cursor LoadCursor(string file)
        {
            string path = Path.Combine(_baseDir, file);
            // Returns null for a missing file, which ApplyCursors replaces with a system cursor.
            return File.Exists(path) ? new Cursor(path) : null;
        }

        // Called again after the wizard, which may have changed the language.
        private void ApplyTexts()
        {
            _btnStart.Text = T(0);
            _lblStatus.Text = string.Format(T(1), _gpuName);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!_firstRun)
                return;
            // The wizard's Finish saves; closing it any other way leaves the next start on first
            // run.
            using (var wizard = new SetupWizard(this))
                wizard.ShowDialog(this);
            ApplyTexts();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws the art scaled into a 240×400 box at the left, beside the notes view that
            // starts at x 280.
            if (_charImage != null)
                e.Graphics.DrawImage(_charImage, new Rectangle(20, 20, 240, 400));
        }

        private void OnStart(object sender, EventArgs e)
        {
            string patchDir = Path.Combine(_baseDir, PATCH_FOLDER);
            // The archive writer reports its errors through the callback into the status line and
            // returns a negative count. On that path the message stays visible and neither
            // dgVoodoo.conf nor the game is touched.
            int patched = PakInserter.InsertFolder(
                Path.Combine(_baseDir, PAK_FILE), patchDir, msg => _lblStatus.Text = msg);
            if (patched < 0)
                return;
            if (patched > 0)
            {
                // With 2 files this shows "2 file(s) patched". With 0, the folder is left as it
                // is.
                _lblStatus.Text = string.Format(T(3), patched);
                // Emptied so that the next start does not write the same files again.
                foreach (var file in Directory.GetFiles(patchDir))
                    File.Delete(file);
            }

            // The wizard's compatibility mode is dgVoodoo's DisableAndPassThru.
            GpuDetector.ApplyConfState(_baseDir, _compatMode);

            string game = Path.Combine(_baseDir, GAME_EXE);
            if (!File.Exists(game))
            {
                _lblStatus.Text = T(4);
                return;
            }
            var args = new List<string>();
            // Both switches set give "-windowed -netstatus"; neither gives an empty argument
            // string.
            if (_windowMode) args.Add("-windowed");
            if (_netStatus) args.Add("-netstatus");
            Process.Start(new ProcessStartInfo(game, string.Join(" ", args))
            {
                WorkingDirectory = _baseDir,
                UseShellExecute = false
            });
            // Closing the main form ends Application.Run, so the launcher exits while the game
            // keeps running.
            Close();
        }
    }
}
