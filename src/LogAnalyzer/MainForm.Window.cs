/*
 * Gives the borderless main window its own frame. It reads and writes the theme, language and
 * chart-period choices as JSON in the app folder, with installer arguments as a language fallback.
 * It builds a title bar with minimize, maximize and close buttons, a support link and dragging by
 * mouse. Its WndProc override turns the outer 8 pixels of the client area into resize edges. Round
 * clips a control to a rounded-rectangle region.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using MaxMind.Db;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Exceptions;

namespace MivoRa
{
    internal sealed partial class MainForm : Form
    {
        private Panel titleBar;
        private LinkLabel supportProjectLink;
        private bool switchingLanguage;
        private string expandedBotCategory;
        private bool geoRateLimited;
        private int geoPendingRecheck;
        private bool geoBusy;
        private bool geoLookupQueued;
        private bool pulseOn;
        private CancellationTokenSource geoCancellation;
        /// <summary>
        /// Cursor position at the left-button press on the title bar. While dragging is true, the
        /// move handler shifts the window by how far the cursor has moved from this point.
        /// </summary>
        private Point dragPoint;
        /// <summary>
        /// Message and scroll-bar identifiers for the user32 imports below.
        /// </summary>
        private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
        private const int EM_LINESCROLL = 0x00B6;
        private const int SB_VERT = 1;
        private bool dragging;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern int SendMessage(nint hwnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "ShowScrollBar")]
        private static extern bool ShowScrollBar(nint hwnd, int bar, bool show);

        /// <summary>
        /// Paths are rebuilt from folder on each read, so they follow any change to it.
        /// </summary>
        private string db => Path.Combine(folder, "requests.jsonl");
        private string settingsDb => Path.Combine(folder, "ui-settings.json");
        /// <summary>
        /// Starts from defaults (theme 0, chart period 3, language unset). It overrides each
        /// default only with a valid stored value, and both indexes are clamped to 0–5, so a stored
        /// 9 becomes 5. Language values other than "pl" or "en" are ignored. Any read or parse
        /// error is swallowed, and values parsed before the error are kept.
        /// </summary>
        private (int theme, bool polish, int chartPeriod) ReadUiSettings()
        {
            int theme = 0;
            bool? polish = null;
            int chartPeriod = 3;
            try
            {
                if (File.Exists(settingsDb))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(settingsDb));
                    if (document.RootElement.TryGetProperty("ThemeIndex", out var storedTheme)
                        && storedTheme.TryGetInt32(out var parsedTheme))
                        theme = Math.Clamp(parsedTheme, 0, 5);
                    if (document.RootElement.TryGetProperty("ChartPeriodIndex", out var storedPeriod)
                        && storedPeriod.TryGetInt32(out var parsedPeriod))
                        chartPeriod = Math.Clamp(parsedPeriod, 0, 5);
                    if (document.RootElement.TryGetProperty("Language", out var storedLanguage)
                        && storedLanguage.ValueKind == JsonValueKind.String)
                    {
                        var value = storedLanguage.GetString();
                        if (string.Equals(value, "pl", StringComparison.OrdinalIgnoreCase))
                            polish = true;
                        else if (string.Equals(value, "en", StringComparison.OrdinalIgnoreCase))
                            polish = false;
                    }
                }
            }
            catch (Exception) { }
            // Command-line arguments are checked only when the settings file gave no usable
            // language.
            if (polish is null)
            {
                // Polish is the default. The installer can still force a
                // language on first start, when settings do not exist.
                foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
                {
                    // Only the first argument starting with /LANG= or --lang= is used, because the
                    // loop breaks after it even if its value is unknown.
                    if (!(argument.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase)
                        || argument.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Takes the text after the first '=' and drops surrounding quotes, so
                    // /LANG="english" gives english and selects English.
                    var value = argument[(argument.IndexOf('=') + 1)..].Trim('"');
                    if (value.Equals("english", StringComparison.OrdinalIgnoreCase)
                        || value.Equals("en", StringComparison.OrdinalIgnoreCase))
                        polish = false;
                    else if (value.Equals("polish", StringComparison.OrdinalIgnoreCase)
                        || value.Equals("pl", StringComparison.OrdinalIgnoreCase))
                        polish = true;
                    break;
                }
            }

            // With no usable setting or argument, the language falls back to Polish.
            return (theme, polish ?? true, chartPeriod);
        }
        /// <summary>
        /// Writes all three settings in one JSON object that ReadUiSettings can read back. The
        /// folder is created first in case it does not exist yet. Write failures are silently
        /// ignored.
        /// </summary>
        private void SaveUiSettings()
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(settingsDb, JsonSerializer.Serialize(new
                {
                    ThemeIndex = theme.SelectedIndex,
                    Language = polish ? "pl" : "en",
                    ChartPeriodIndex = chartPeriod.SelectedIndex >= 0 ? chartPeriod.SelectedIndex : 3
                }));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Picks the Polish or English text by the current language flag.
        /// </summary>
        private string T(string pl, string en) => polish ? pl : en;
        private string excludedDb => Path.Combine(folder, "excluded-ips.json");
        private string geoDb => Path.Combine(folder, "geolocation-cache.json");
        private const string GeoUpdateManifest = "https://geo-updates.example/updates/geoip/version.json";

        private const int WM_NCHITTEST = 0x0084;
        private const int HTCLIENT = 0x0001;
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

        /// <summary>
        /// Runs default hit testing first and changes only results that land in the client area. It
        /// does this only in the normal window state, so a maximized window has no resize edges.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Restore a thin invisible border around the whole window so
            // every side resizes.
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                base.WndProc(ref m);
                if ((int)m.Result != HTCLIENT)
                    return;
                // LParam packs screen coordinates as signed 16-bit words. The short casts keep
                // negative values for monitors left of or above the primary one.
                var p = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)((m.LParam.ToInt64() >> 16) & 0xffff)));
                const int border = 8;
                bool left = p.X < border, right = p.X >= ClientSize.Width - border, top = p.Y < border, bottom = p.Y >= ClientSize.Height - border;
                // Corners are tested before single edges so that a point in a corner resizes
                // diagonally.
                if (left && top) m.Result = (IntPtr)HTTOPLEFT;
                else if (right && top) m.Result = (IntPtr)HTTOPRIGHT;
                else if (left && bottom) m.Result = (IntPtr)HTBOTTOMLEFT;
                else if (right && bottom) m.Result = (IntPtr)HTBOTTOMRIGHT;
                else if (left) m.Result = (IntPtr)HTLEFT;
                else if (right) m.Result = (IntPtr)HTRIGHT;
                else if (top) m.Result = (IntPtr)HTTOP;
                else if (bottom) m.Result = (IntPtr)HTBOTTOM;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Controls narrower or shorter than 2 pixels are left alone. The arc diameter is capped at
        /// the smaller side, so radius 10 on a 300×12 control gives d = 12. The arcs are offset by
        /// 1 so the right and bottom edges fall inside the last pixel.
        /// </summary>
        private static void Round(Control c, int radius)
        {
            if (c.Width < 2 || c.Height < 2)
                return;
            using var p = new GraphicsPath();
            int d = Math.Min(radius * 2, Math.Min(c.Width, c.Height));
            p.AddArc(0, 0, d, d, 180, 90); p.AddArc(c.Width - d - 1, 0, d, d, 270, 90);
            p.AddArc(c.Width - d - 1, c.Height - d - 1, d, d, 0, 90); p.AddArc(0, c.Height - d - 1, d, d, 90, 90);
            p.CloseFigure();
            c.Region = new Region(p);
        }

        /// <summary>
        /// Each button is recorded in windowButtons. Its hover colour is red when danger is set and
        /// the theme hover colour otherwise. On leave it returns to the theme background, not the
        /// bg value used when it was created.
        /// </summary>
        private Button WindowButton(string label, EventHandler click, bool danger = false)
        {
            var b = new Button { Text = label, Width = 46, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = Color.FromArgb(185, 202, 225), Font = new Font("Segoe UI", 12f), Margin = new Padding(1, 5, 1, 0), TabStop = false };
            b.FlatAppearance.BorderSize = 0;
            windowButtons.Add(b);
            // Paint a solid app-colour hover state.
            b.MouseEnter += (_, _) => b.BackColor = danger ? Color.FromArgb(190, 55, 65) : ThemePalette.Hover;
            b.MouseLeave += (_, _) => b.BackColor = ThemePalette.Background;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Builds the title bar and stores it in titleBar.
        /// </summary>
        private Control TitleBar()
        {
            var bar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = bg };
            titleBar = bar;
            var brand = new BrandHeader { Dock = DockStyle.Fill, BackColor = bg };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 152, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
            buttons.Controls.Add(WindowButton("—", (_, _) => WindowState = FormWindowState.Minimized));
            buttons.Controls.Add(WindowButton("□", (_, _) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized));
            buttons.Controls.Add(WindowButton("×", (_, _) => Close(), true));
            var supportLink = new LinkLabel
            {
                Text = "Wspomóż projekt",
                Dock = DockStyle.Right,
                Width = 170,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9f),
                LinkBehavior = LinkBehavior.HoverUnderline,
                LinkColor = ThemePalette.Accent,
                ActiveLinkColor = ThemePalette.Accent,
                VisitedLinkColor = ThemePalette.Accent,
                BackColor = bg,
                TabStop = true
            };
            supportLink.Click += (_, _) =>
            {
                // The shell opens the link with the default browser. If the launch fails, the
                // error text is shown in a warning box.
                try { Process.Start(new ProcessStartInfo("https://buycoffee.to/example-project") { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "WWW Log Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            supportProjectLink = supportLink;
            // Brand is added first because docking handles the last-added control first. The
            // buttons then take the far right, the link sits to their left, and brand fills the
            // rest.
            bar.Controls.Add(brand);
            bar.Controls.Add(supportLink);
            bar.Controls.Add(buttons);

            // The bar and the brand header both start drags, because the brand covers most of the
            // bar.
            foreach (var item in new Control[] { bar, brand })
            {
                item.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; dragPoint = e.Location; } };
                item.MouseMove += (s, e) =>
                {
                    if (!dragging)
                        return;
                    var current = PointToScreen(e.Location);
                    // The window moves by the cursor's offset from dragPoint, which keeps the
                    // grabbed spot under the cursor.
                    Location = new Point(current.X - dragPoint.X, current.Y - dragPoint.Y);
                };
                item.MouseUp += (s, e) => dragging = false;
                // Double-click toggles between maximized and normal, the same as the □ button.
                item.DoubleClick += (_, _) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            }
            return bar;
        }
    }
}
