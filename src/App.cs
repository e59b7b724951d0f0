/*
 * Starts the app's services in a fixed order on the UI thread and logs a marker line to
 * startup.log in LocalAppData after each step, so a failed launch shows how far it got. Volume,
 * brightness and Caps Lock events from the services are passed to the overlay through the UI
 * dispatcher queue. Each queued action catches its own exceptions and logs them with LogCrash.
 * Tray menu events go to the static methods below, which control the main window, the volume
 * popup, the media tooltip timer and shutdown.
 */
using System;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

using SmartSymbol.Interop;
using SmartSymbol.Services;

namespace SmartSymbol
{
    /// <summary>SmartSymbol entry point. Owns the UI-thread services plus the global settings
    /// and tray-control state. No p/invoke lives here: all native work is behind
    /// SmartSymbol.Interop.</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Only SetTrayMediaEnabled and ExitApp touch this timer; it is null whenever tray media
        /// display is off.
        /// </summary>
        private static System.Threading.Timer _mediaTimer;

        /// <summary>
        /// ExitApp sets this to true before it tears anything down.
        /// </summary>
        public static bool Exiting { get; private set; }

        /// <summary>
        /// Starts as a default AppSettings so it is never null before OnLaunched replaces it with
        /// the loaded settings.
        /// </summary>
        public static AppSettings CurrentSettings { get; private set; } = new AppSettings();
        /// <summary>
        /// Stays null until OnLaunched runs; every handler and timer callback below enqueues work
        /// through it.
        /// </summary>
        public static DispatcherQueue UiQueue { get; private set; } = null;
        public static ThemeService Theme { get; private set; } = null;
        public static MainWindow MainWindow { get; private set; } = null;
        public static TrayService Tray { get; private set; } = null;
        public static VolumePopupWindow VolumePopup { get; private set; } = null;
        public static OverlayController Overlay { get; private set; } = null;
        public static AudioVolumeService Audio { get; private set; } = null;
        public static BrightnessService Brightness { get; private set; } = null;

        public App()
        {
            try
            {
                // startup.log lives in its own folder under LocalAppData, which nothing else
                // creates; every log write below needs it.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol"));
                // If this throws, the exception is logged and then rethrown, so startup still
                // fails.
                InitializeComponent();
            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), $"[App ctor InitializeComponent]: {ex}\n");
                throw;
            }
        }

        // ---------------------------------------------------------------- life cycle

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[OnLaunched begin]\n");
                // This is captured before anything else because the services built below take it
                // and their event handlers enqueue onto it.
                UiQueue = DispatcherQueue.GetForCurrentThread();

                CurrentSettings = SettingsService.Load();
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[Settings loaded]\n");

                // Constructed only after Load, because it is given the loaded settings object.
                Theme = new ThemeService(UiQueue, CurrentSettings);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[Theme ready]\n");

                Overlay = new OverlayController(UiQueue);
                Audio = new AudioVolumeService(UiQueue);
                // The handler does not call Overlay directly. It queues the call on the UI thread,
                // and the try/catch inside keeps an overlay exception from escaping the queued
                // action. It is subscribed before Start so changes raised after Start reach it.
                Audio.VolumeChanged += (muted, percent) =>
                    UiQueue.TryEnqueue(() =>
                    {
                        try { Overlay.ShowVolume(percent, muted); }
                        catch (Exception ex) { LogCrash("ShowVolume", ex); }
                    });
                Audio.Start();

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[Audio ready]\n");

                Brightness = new BrightnessService(UiQueue);
                // Same pattern as volume: subscribe first, then start, and draw on the UI thread.
                Brightness.BrightnessChanged += (percent) =>
                    UiQueue.TryEnqueue(() =>
                    {
                        try { Overlay.ShowBrightness(percent); }
                        catch (Exception ex) { LogCrash("ShowBrightness", ex); }
                    });
                Brightness.Start();

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[Brightness ready]\n");

                // KeyboardHookService is used statically, so this subscription and Start apply to
                // the whole process.
                KeyboardHookService.CapsLockChanged += (on) =>
                    UiQueue.TryEnqueue(() =>
                    {
                        try { Overlay.ShowCaps(on); }
                        catch (Exception ex) { LogCrash("ShowCaps", ex); }
                    });
                KeyboardHookService.Start();

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[Hook ready]\n");

                // All four handlers are attached before Create.
                Tray = new TrayService();
                Tray.OpenSettingsRequested += ShowMainWindow;
                Tray.PreviewRequested += () => Overlay.ShowPreview();
                Tray.VolumePopupRequested += ShowVolumePopup;
                Tray.ExitRequested += ExitApp;
                Tray.Create();

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[Tray ready]\n");

                // This must run after Tray exists, because both branches end up calling
                // Tray.UpdateTooltip.
                SetTrayMediaEnabled(CurrentSettings.TrayMedia);

                MainWindow = new MainWindow();
                // The theme is attached to the window's root element before the window is first
                // activated.
                Theme.AttachWindow(MainWindow.RootElement);
                MainWindow.Activate();
                // Diagnostic only: any failure reading the handle or rect is swallowed so it
                // cannot abort launch.
                try {
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(MainWindow);
                    bool vis = NativeMethods.IsWindowVisible(hwnd);
                    NativeMethods.GetWindowRect(hwnd, out var r);
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"),
                        $"[MainWindow visible={vis} rect=({r.Left},{r.Top})-({r.Right},{r.Bottom}) opacity={MainWindow.RootElement.Opacity}]\n");
                } catch { }
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[MainWindow activated]\n");

                // Sync the autostart entry with the setting.
                if (CurrentSettings.AutoStart != AutostartService.IsEnabled())
                {
                    if (CurrentSettings.AutoStart) AutostartService.Enable();
                    else AutostartService.Disable();
                }

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), "[OnLaunched done]\n");
            }
            catch (Exception ex)
            {
                // Logged with the full exception, then rethrown so the launch still fails.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), $"[OnLaunched CRASH]: {ex}\n");
                throw;
            }
        }

        // ---------------------------------------------------------------- tray control

        public static void ShowMainWindow()
        {
            // Does nothing if called before OnLaunched has created the window.
            MainWindow?.BringToFront();
        }

        public static void ShowVolumePopup()
        {
            // Created on first request and reused for later requests.
            if (VolumePopup == null)
                VolumePopup = new VolumePopupWindow();
            VolumePopup.ShowNearTray();
        }

        public static void SetTrayMediaEnabled(bool enabled)
        {
            // The old timer is always disposed first, so calling this again never leaves two
            // timers running.
            _mediaTimer?.Dispose();
            _mediaTimer = null;

            if (enabled)
            {
                // First tick after 1500 ms, then every 5000 ms, on a timer thread. If
                // GetCurrentTrackAsync throws, track stays null and the tooltip falls back to the
                // default text. The tooltip update is queued to the UI thread.
                _mediaTimer = new System.Threading.Timer(async _ =>
                {
                    string track = null;
                    try { track = await MediaSessionService.GetCurrentTrackAsync(); } catch { }
                    UiQueue.TryEnqueue(() =>
                    {
                        try { Tray.UpdateTooltip(track == null ? "SmartSymbol 系统状态提示" : "正在播放：" + track); }
                        catch (Exception ex) { LogCrash("TrayTooltip", ex); }
                    });
                }, null, 1500, 5000);
            }
            else
            {
                // When media display is turned off, the tooltip is reset to the default text on
                // the UI thread.
                UiQueue.TryEnqueue(() =>
                {
                    try { Tray.UpdateTooltip("SmartSymbol 系统状态提示"); }
                    catch (Exception ex) { LogCrash("TrayTooltip", ex); }
                });
            }
        }

        private static void LogCrash(string where, Exception ex)
        {
            // Each line is prefixed with the time of day. A failed write is swallowed, so this can
            // be called from catch blocks without throwing again.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SmartSymbol", "startup.log"), $"[{DateTime.Now:HH:mm:ss} {where} crash]: {ex}\n"); } catch { }
        }

        public static void ExitApp()
        {
            // Set before any teardown so it is already true while services are being disposed.
            Exiting = true;
            // The first exception here skips the remaining disposals, but it is swallowed and
            // shutdown still goes ahead.
            try
            {
                _mediaTimer?.Dispose();
                Audio.Dispose();
                Brightness.Dispose();
                KeyboardHookService.Stop();
                Tray.Dispose();
            }
            catch { }
            try
            {
                // If the framework exit throws, Environment.Exit(0) ends the process instead.
                Application.Current.Exit();
            }
            catch { Environment.Exit(0); }
        }
    }
}
