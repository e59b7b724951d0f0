/*
 * Owns the notification-area icon and its context menu and turns clicks and menu choices into
 * events for the host to handle. Create must run first: it loads the icon, builds the menu and
 * wires the mouse handlers. Each time the menu opens, its colors are recomputed from the
 * registry's light/dark setting, and the media check mark is resynced from the shared settings.
 * Menu images are drawn in code, and Dispose tears down both the menu and the icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace SmartSymbol.Services;

/// <summary>
/// 系统托盘图标与菜单（Win32 NotifyIcon）。
/// 双击托盘打开设置窗口；左键单击弹出音量面板；右键菜单提供预览浮层、快捷音量面板、托盘媒体开关、退出。
/// </summary>
public sealed class TrayService : IDisposable
{
    private NotifyIcon? _icon;
    private ContextMenuStrip? _menu;
    private ToolStripMenuItem? _mediaItem;
    private bool _disposed;

    public event Action? OpenSettingsRequested;
    public event Action? PreviewRequested;
    public event Action? VolumePopupRequested;
    public event Action? ExitRequested;

    public void Create()
    {
        Icon? icon = null;
        // A missing or unloadable icon file leaves icon null, and the stock application icon is
        // used instead.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (File.Exists(path))
            {
                icon = new Icon(path);
            }
        }
        catch
        {
        }

        _icon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "SmartSymbol 系统状态提示",
            Visible = true,
        };

        _menu = new ContextMenuStrip
        {
            ShowImageMargin = true,
            ImageScalingSize = new Size(20, 20),
            Font = new Font("Segoe UI", 9F),
        };
        BuildMenu();
        // Theme and check state are refreshed on every opening, so a system theme switch or a
        // setting changed elsewhere shows up the next time the menu appears.
        _menu.Opening += (_, _) =>
        {
            ApplyTheme();
            SyncMediaCheck();
        };

        _icon.ContextMenuStrip = _menu;
        // Left clicks go through OnMouseClick; right clicks need no handler because NotifyIcon
        // shows the assigned ContextMenuStrip itself.
        _icon.MouseClick += OnMouseClick;
        _icon.DoubleClick += (_, _) => OpenSettingsRequested?.Invoke();
    }

    private void BuildMenu()
    {
        if (_menu is null)
        {
            return;
        }

        var openItem = new ToolStripMenuItem("打开 SmartSymbol")
        {
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Image = TrayIcons.Gear(),
        };
        openItem.Click += (_, _) => OpenSettingsRequested?.Invoke();

        var previewItem = new ToolStripMenuItem(
            "预览提示浮层", TrayIcons.Play(), (_, _) => PreviewRequested?.Invoke());
        var volumeItem = new ToolStripMenuItem(
            "快捷音量面板", TrayIcons.Speaker(), (_, _) => VolumePopupRequested?.Invoke());

        _mediaItem = new ToolStripMenuItem("托盘显示媒体信息", TrayIcons.Music())
        {
            Checked = App.CurrentSettings.TrayMedia,
            CheckOnClick = true,
        };
        // With CheckOnClick the item flips Checked before Click is raised, so the handler reads
        // the new state, saves it to disk and passes it to the app.
        _mediaItem.Click += (_, _) =>
        {
            if (_mediaItem is null)
            {
                return;
            }
            App.CurrentSettings.TrayMedia = _mediaItem.Checked;
            SettingsService.Save(App.CurrentSettings);
            App.SetTrayMediaEnabled(_mediaItem.Checked);
        };

        var exitItem = new ToolStripMenuItem(
            "退出", TrayIcons.Power(), (_, _) => ExitRequested?.Invoke());

        _menu.Items.Clear();
        _menu.Items.Add(openItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(previewItem);
        _menu.Items.Add(volumeItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_mediaItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(exitItem);
    }

    // 同步复选框状态
    private void SyncMediaCheck()
    {
        if (_mediaItem is not null)
        {
            _mediaItem.Checked = App.CurrentSettings.TrayMedia;
        }
    }

    // 菜单配色跟随系统亮暗
    private void ApplyTheme()
    {
        if (_menu is null)
        {
            return;
        }
        bool dark = IsSystemDark();
        // A new renderer built over a color table for the current mode replaces the previous one,
        // and text and background colors are set to match the same palette.
        _menu.Renderer = new ToolStripProfessionalRenderer(new ModernColorTable(dark));
        _menu.ForeColor = dark ? Color.FromArgb(232, 232, 234) : Color.FromArgb(32, 32, 32);
        _menu.BackColor = dark ? Color.FromArgb(43, 43, 48) : Color.White;
    }

    private static bool IsSystemDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme is 0 in dark app mode; a missing key, a missing value or a
            // non-integer value counts as light, as does any registry error.
            return key?.GetValue("AppsUseLightTheme") is int i && i == 0;
        }
        catch
        {
            return false;
        }
    }

    // 现代风菜单配色（浅/深两套）
    private sealed class ModernColorTable : ProfessionalColorTable
    {
        private readonly bool _dark;
        /// <summary>
        /// These three base colors feed every override below: Bg for backgrounds and the image
        /// margin, Border for the outline and dark separator, Hover for selected and pressed items.
        /// </summary>
        private Color Bg => _dark ? Color.FromArgb(43, 43, 48) : Color.White;
        private Color Border => _dark ? Color.FromArgb(62, 62, 68) : Color.FromArgb(224, 224, 224);
        private Color Hover => _dark ? Color.FromArgb(69, 69, 76) : Color.FromArgb(229, 239, 251);
        public ModernColorTable(bool dark) => _dark = dark;

        public override Color ToolStripDropDownBackground => Bg;
        public override Color ImageMarginGradientBegin => Bg;
        public override Color ImageMarginGradientMiddle => Bg;
        public override Color ImageMarginGradientEnd => Bg;
        public override Color MenuBorder => Border;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientMiddle => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        public override Color SeparatorDark => Border;
        /// <summary>
        /// Using the background color for the light separator line leaves only the dark line
        /// visible.
        /// </summary>
        public override Color SeparatorLight => Bg;
    }

    // 跟随系统亮暗的扁平线性菜单图标（32px，浅色图标深色菜单/深色图标浅色菜单）
    private static class TrayIcons
    {
        /// <summary>
        /// Computed once, so the drawings keep the mode seen at that point even if ApplyTheme later
        /// switches the menu colors.
        /// </summary>
        private static readonly bool _darkCache = IsSystemDark();

        private static Color Fg(bool dark) =>
            dark ? Color.FromArgb(232, 232, 234) : Color.FromArgb(48, 48, 48);

        private static Bitmap Make(Action<Graphics, Color, bool> draw, bool dark)
        {
            // Each call returns a new transparent 32×32 bitmap that the caller owns; the delegate
            // draws on it in the foreground color for the cached mode.
            var bmp = new Bitmap(32, 32);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            draw(g, Fg(dark), dark);
            return bmp;
        }

        public static Bitmap Gear() => Make((g, c, _) =>
        {
            using var pen = new Pen(c, 2.2f);
            using var brush = new SolidBrush(c);
            var center = new PointF(16, 16);
            // Eight teeth: one 2×5.6 bar above the centre, spanning y 2.6 to 8.2, rotated about
            // (16,16) by 0°, 45°, … 315°.
            for (int i = 0; i < 8; i++)
            {
                using var path = new GraphicsPath();
                path.AddRectangle(new RectangleF(15f, 2.6f, 2f, 5.6f));
                path.CloseFigure();
                using var rot = new Matrix();
                rot.RotateAt(i * 45f, center);
                g.Transform = rot;
                g.FillPath(brush, path);
                // Resetting here is needed so the ring and hub drawn below are not rotated by the
                // last 315° transform.
                g.ResetTransform();
            }
            g.DrawEllipse(pen, 6.5f, 6.5f, 19f, 19f);
            g.FillEllipse(brush, 11.5f, 11.5f, 9f, 9f);
        }, _darkCache);

        public static Bitmap Play() => Make((g, c, _) =>
        {
            using var brush = new SolidBrush(c);
            g.FillPolygon(brush, new[]
            {
                new PointF(8f, 5.5f), new PointF(25f, 16f), new PointF(8f, 26.5f),
            });
        }, _darkCache);

        public static Bitmap Speaker() => Make((g, c, _) =>
        {
            using var brush = new SolidBrush(c);
            using var pen = new Pen(c, 2f);
            g.FillPolygon(brush, new[]
            {
                new PointF(4.5f, 12f), new PointF(8f, 12f), new PointF(12f, 8f),
                new PointF(12f, 24f), new PointF(8f, 20f), new PointF(4.5f, 20f),
            });
            // Two arcs sweeping from -55° to +55° to the right of the cone form the sound waves;
            // GDI+ measures these angles clockwise from the x-axis.
            g.DrawArc(pen, 14.5f, 9f, 10f, 14f, -55f, 110f);
            g.DrawArc(pen, 19f, 4.5f, 16f, 23f, -55f, 110f);
        }, _darkCache);

        public static Bitmap Music() => Make((g, c, _) =>
        {
            using var brush = new SolidBrush(c);
            using var pen = new Pen(c, 2f);
            g.FillEllipse(brush, 7f, 20f, 6f, 6f);
            g.FillEllipse(brush, 19f, 17f, 6f, 6f);
            g.DrawLine(pen, 10f, 26f, 10f, 8f);
            g.DrawLine(pen, 22f, 23f, 22f, 5.5f);
            g.DrawLine(pen, 10f, 8f, 22f, 5.5f);
            g.DrawLine(pen, 10f, 10.5f, 22f, 8f);
        }, _darkCache);

        public static Bitmap Power() => Make((g, c, _) =>
        {
            using var pen = new Pen(c, 2.4f);
            using var brush = new SolidBrush(c);
            g.DrawArc(pen, 8.5f, 4.5f, 15f, 15f, 135f, 270f);
            g.DrawLine(pen, 16f, 2.5f, 16f, 13f);
            g.FillEllipse(brush, 13.5f, 22.5f, 5f, 5f);
        }, _darkCache);
    }

    private void OnMouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // 左键：弹出音量面板
            VolumePopupRequested?.Invoke();
        }
    }

    public void UpdateTooltip(string text)
    {
        if (_icon is not null && !_disposed)
        {
            // Truncation keeps the text within the tooltip length NotifyIcon accepts, since it
            // rejects longer text; a 150-character string is cut to its first 120 characters.
            _icon.Text = text.Length > 120 ? text[..120] : text;
        }
    }

    public void ShowBalloon(string title, string text)
    {
        // Does nothing before Create or after Dispose, when _icon is null; the tip requests a 3000
        // ms display with the info icon.
        _icon?.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // The menu and icon are both disposed and set to null, so a second call does nothing more;
        // disposing the NotifyIcon removes it from the tray.
        _disposed = true;
        _menu?.Dispose();
        _icon?.Dispose();
        _icon = null;
        _menu = null;
    }
}
