/*
 * Starts the tray app as a single instance. It creates the data folder, loads Store and Config,
 * then wires Player, HudWindow and DuckServer together so that items arriving at the server are
 * queued for playback and shown in the HUD. Every callback from the server and the player is
 * posted to the WPF dispatcher before it touches the HUD. The tray menu and a global hotkey
 * registered on a hidden window both lead to Narrate, which prepares text with Narrator and hands
 * it to the player. Settings toggles write through Config and are saved at once, and exit
 * unregisters the hotkey and removes the tray icon.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Ducking
{
    /// <summary>Tray widget app: tray icon + HUD bar + bridge server.</summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Held in a static field for the life of the process so the named mutex stays owned; a
        /// second launch sees createdNew false and shuts down at once.
        /// </summary>
        static Mutex _mutex;
        NotifyIcon _tray;
        DuckServer _server;
        Player _player;
        HudWindow _hud;
        SettingsWindow _settings;

        /// <summary>
        /// Tried in this order by TryRegisterAny; the first combination Windows accepts becomes the
        /// narrate hotkey and its label is kept in _hotkeyLabel. The first item of each tuple is
        /// the modifier mask passed to RegisterHotKey.
        /// </summary>
        static readonly (uint mods, uint vk, string label)[] HotkeyCandidates =
        {
            (0x0003, 0x4E, "Ctrl+Alt+N"), // Ctrl+Alt+N  (0x4E = 'N')
            (0x0003, 0x53, "Ctrl+Alt+S"), // Ctrl+Alt+S  ('S')
            (0x0003, 0xBE, "Ctrl+Alt+."), // Ctrl+Alt+.  (0xBE = '.')
            (0x0006, 0xBE, "Ctrl+Shift+."), // fallback
            (0x0009, 0x4E, "Win+Alt+N")
        };
        const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Hotkey id shared by every candidate, so only one can be registered at a time, and
        /// HotkeyHook and Application_Exit find it by this id.
        /// </summary>
        const int HOTKEY_NARRATE = 0x0D0C;
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        System.Windows.Interop.HwndSource _hotkeySource;
        string _hotkeyLabel = "";

        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ducking");
        public static string LogPath => Path.Combine(DataDir, "ducking.log");

        void Application_Startup(object sender, StartupEventArgs e)
        {
            _mutex = new Mutex(true, "Ducking_Native_SingleInstance", out bool createdNew);
            if (!createdNew) { Shutdown(); return; }

            // Must run before any Log call or Store/Config load, since the log file and
            // config.json live in this folder.
            Directory.CreateDirectory(DataDir);

            HookFix.EnsureNoQuackOnExit();

            // Reap orphan TTS temp wavs (ducking_tts_*) left behind by interrupted speak helpers,
            // so they never grow unboundedly.
            try
            {
                foreach (var f in Directory.GetFiles(Path.GetTempPath(), "ducking_tts_*.wav"))
                    File.Delete(f);
            }
            catch { }

            // No window acts as the main window here, so the app stays alive when the HUD or
            // settings window closes and only Shutdown ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AppDomain.CurrentDomain.UnhandledException += (s, a) => Log($"UNHANDLED: {a.ExceptionObject}");
            // Marking the exception handled keeps the tray app running after an error on the UI
            // thread; the error is only logged.
            DispatcherUnhandledException += (s, a) => { Log($"DISPATCHER: {a.Exception}"); a.Handled = true; };

            // Both loads must come before the one-time recycle below, which reads repos from
            // Store.Items and current animals from Config.Animals.
            Store.Load();
            Config.Load();
            // Recycle ONCE (the flag is persisted, so it survives restarts).
            if (!Config.RecycledV1) { AnimalAssign.Recycle(); Config.RecycledV1 = true; Config.Save(); }
            // HudWindow takes the player, so the player is built first; its two callbacks are
            // posted to the dispatcher because HudWindow is a WPF window.
            _player = new Player(Dispatcher);
            _hud = new HudWindow(_player);
            _player.OnFullReady = repo => Dispatcher.BeginInvoke(new Action(() => _hud.FullReady(repo)));
            _player.OnAnnounceStart = it => Dispatcher.BeginInvoke(new Action(() => _hud.AddOrUpdate(it)));
            _server = new DuckServer
            {
                // While muted the tab is updated directly; otherwise it is marked pending until announced.
                OnItem = it =>
                {
                    // Enqueue runs on whatever thread invokes OnItem; only the HUD update is
                    // posted to the dispatcher.
                    _player.Enqueue(it);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_player.Muted) _hud.AddOrUpdate(it);
                        else _hud.MarkPending(it.repo);
                    }));
                },
                OnSummary = it => Dispatcher.BeginInvoke(new Action(() => _hud.UpdateSummary(it))),
                OnRead = repos => Dispatcher.BeginInvoke(new Action(() => _hud.MarkRead(repos))),
                OnRemove = repos => Dispatcher.BeginInvoke(new Action(() => _hud.RemoveTabs(repos))),
                OnAnimalAssigned = repo => Dispatcher.BeginInvoke(new Action(() => _hud.RefreshTabsPublic())),
                OnNarrate = text => Dispatcher.BeginInvoke(new Action(() => Narrate(text)))
            };
            // Started only after every callback has been set in the initializer, so no incoming
            // message meets an unset handler.
            _server.Start();

            _tray = new NotifyIcon { Icon = LoadIcon(), Visible = true, Text = "Ducking" };
            // Left click toggles the HUD; a right click falls through to the context menu.
            _tray.MouseClick += (s, me) => { if (me.Button == MouseButtons.Left) Dispatcher.BeginInvoke(new Action(() => _hud.ToggleManual())); };
            _tray.ContextMenuStrip = BuildMenu();
            _tray.ShowBalloonTip(2000, "Ducking", "Running in the tray.", ToolTipIcon.None);

            // "Don't speak" is persisted — restore it (and free Kokoro RAM) before anything else goes to the backend.
            if (Config.DontSpeak) { KokoroPower.Pause(); _hud.ApplyDontSpeak(); }

            TryRunOnStartup();
            RegisterNarrateHotkey();
            // Only after the pipeline is up: kick the background prebuild loop.
            _player.KickPrebuild();
            // Not awaited; startup carries on while the update check runs.
            UpdateService.CheckAndUpdateAsync();   // self-update check
            Log("started ok");
        }

        System.Drawing.Icon LoadIcon()
        {
            // Any failure loading duck.ico falls back to the generic application icon.
            try { var p = Path.Combine(AppContext.BaseDirectory, "duck.ico"); if (File.Exists(p)) return new System.Drawing.Icon(p); } catch { }
            return System.Drawing.SystemIcons.Application;
        }

        ContextMenuStrip BuildMenu()
        {
            var m = new ContextMenuStrip();
            // Mute only changes the player's in-memory flag and starts unchecked on every launch,
            // unlike the two toggles below, which are saved in Config.
            var mute = new ToolStripMenuItem("Mute") { CheckOnClick = true };
            mute.Click += (s, e) => { if (_player != null) _player.Muted = mute.Checked; };
            m.Items.Add(mute);
            var noDuck = new ToolStripMenuItem("No-Duck mode (silence the animals)") { CheckOnClick = true, Checked = Config.NoDuck };
            noDuck.Click += (s, e) => { Config.NoDuck = noDuck.Checked; Config.Save(); };
            m.Items.Add(noDuck);
            var dontSpeak = new ToolStripMenuItem("Don't speak (free Kokoro RAM)") { CheckOnClick = true, Checked = Config.DontSpeak };
            dontSpeak.Click += (s, e) => SetDontSpeak(dontSpeak.Checked);
            // Kept so SetDontSpeak can keep the check mark in step when the setting is changed
            // through that method rather than by this menu item.
            m.Items.Add(dontSpeak); _dontSpeakItem = dontSpeak;
            var sounds = new ToolStripMenuItem("Project sounds…");
            sounds.Click += (s, e) => Dispatcher.BeginInvoke(new Action(OpenSettings));
            m.Items.Add(sounds);
            var shuffle = new ToolStripMenuItem("Shuffle animals (make them distinct)");
            // Recycle keeps each repo's current animal while it is still distinct, so only
            // clashing or unassigned repos change; the HUD tabs are then redrawn.
            shuffle.Click += (s, e) => Dispatcher.BeginInvoke(new Action(() => { AnimalAssign.Recycle(); _hud.RefreshTabsPublic(); }));
            m.Items.Add(shuffle);
            var read = new ToolStripMenuItem("Narrate clipboard");
            read.Click += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                string clip = "";
                // Clipboard access can throw while another process holds it; empty text is then
                // passed on, and Narrate ignores it.
                try { if (System.Windows.Clipboard.ContainsText()) clip = System.Windows.Clipboard.GetText(); } catch { }
                Narrate(clip);
            }));
            m.Items.Add(read);
            m.Items.Add(new ToolStripSeparator());
            var quit = new ToolStripMenuItem("Quit Ducking");
            quit.Click += (s, e) => Shutdown();
            m.Items.Add(quit);
            return m;
        }

        ToolStripMenuItem _dontSpeakItem;

        /// <summary>"Don't speak" toggle: when on, nothing is spoken and the backend (Kokoro) is paused
        /// until it's turned off again.</summary>
        public void SetDontSpeak(bool on)
        {
            // Persisted first, then the backend is paused or resumed, then the menu check and HUD
            // follow; the null checks let this run before the menu or HUD exist.
            Config.DontSpeak = on;
            Config.Save();
            if (on) KokoroPower.Pause(); else KokoroPower.Resume();   // free / start Kokoro's RAM
            if (_dontSpeakItem != null) _dontSpeakItem.Checked = on;
            _hud?.ApplyDontSpeak();
        }

        void OpenSettings()
        {
            // A closed window reports IsLoaded false, so after settings is closed the next call
            // builds a fresh window instead of activating the old one.
            if (_settings != null && _settings.IsLoaded) { _settings.Activate(); return; }
            _settings = new SettingsWindow(_hud);
            _settings.Show(); _settings.Activate();
        }

        // Hotkeys are registered via a HIDDEN WINDOW + WndProc, not a WPF RoutedCommand element accelerator —
        // no window keyboard focus is needed, so the hotkey works while the selection stays highlighted.
        void RegisterNarrateHotkey()
        {
            try
            {
                var p = new System.Windows.Interop.HwndSourceParameters("DuckingHotkey")
                { Width = 0, Height = 0, WindowStyle = 0 };   // hidden host window, no parent/owner needed
                // The hidden window's handle receives WM_HOTKEY; HotkeyHook is attached before any
                // registration so no press is missed.
                _hotkeySource = new System.Windows.Interop.HwndSource(p);
                _hotkeySource.AddHook(HotkeyHook);
                if (TryRegisterAny()) return;
                // A hotkey another app already holds can't be registered — retry quietly a few times.
                int tries = 0;
                // Checks once a second; after the sixth failed tick, about six seconds in, it
                // stops and logs that the tray item is the remaining way to narrate.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                t.Tick += (s, e) =>
                {
                    tries++;
                    if (TryRegisterAny()) { t.Stop(); return; }
                    if (tries >= 6) { Log("narrate hotkey: none free — use the tray 'Narrate clipboard'"); t.Stop(); }
                };
                t.Start();
            }
            catch (Exception ex) { Log($"hotkey err: {ex.Message}"); }
        }

        bool TryRegisterAny()
        {
            if (_hotkeySource == null) return false;
            // Suppresses auto-repeat messages while the chord is held, so one press narrates once.
            const uint MOD_NOREPEAT = 0x4000;
            // Every candidate uses the same id; the first that registers wins and the rest are not
            // tried.
            foreach (var (mods, vk, label) in HotkeyCandidates)
                if (RegisterHotKey(_hotkeySource.Handle, HOTKEY_NARRATE, mods | MOD_NOREPEAT, vk))
                { _hotkeyLabel = label; Log($"narrate hotkey = {label}"); return true; }
            return false;
        }

        IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any other message passes through with handled left false.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_NARRATE) { NarrateSelection(); handled = true; }
            return IntPtr.Zero;
        }

        /// <summary>Capture the current selection: clear the clipboard, synthesize Ctrl+C ourselves (user32 keybd_event —
        /// the user's keyboard hotkey only fires; it does NOT copy), narrate, then restore the clipboard. No focus needed.</summary>
        void NarrateSelection()
        {
            string prev = "";
            // Only text is saved; when the clipboard held no text, prev stays empty and nothing is
            // written back later.
            try { if (System.Windows.Clipboard.ContainsText()) prev = System.Windows.Clipboard.GetText(); } catch { }
            // Cleared first so that, if the copy below yields nothing, old clipboard text is not
            // taken for the selection.
            try { System.Windows.Clipboard.Clear(); } catch { }

            // Release any still-held modifiers (the user is holding their hotkey chord), then send Ctrl+C.
            const uint UP = 0x0002; const byte VK_CTRL = 0x11, VK_C = 0x43;
            keybd_event(0x12, 0, UP, UIntPtr.Zero); keybd_event(0xA4, 0, UP, UIntPtr.Zero); keybd_event(0xA5, 0, UP, UIntPtr.Zero);
            keybd_event(0x10, 0, UP, UIntPtr.Zero); keybd_event(0x5B, 0, UP, UIntPtr.Zero);
            // Ctrl down, C down, C up, Ctrl up: a full copy chord sent to whichever window has
            // focus.
            keybd_event(VK_CTRL, 0, 0, UIntPtr.Zero); keybd_event(VK_C, 0, 0, UIntPtr.Zero);
            keybd_event(VK_C, 0, UP, UIntPtr.Zero); keybd_event(VK_CTRL, 0, UP, UIntPtr.Zero);

            // The target app fills the clipboard on its own schedule, so it is read after a 260 ms
            // pause rather than at once.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            t.Tick += (s, e) =>
            {
                // Stopped first so the tick runs only once.
                t.Stop();
                string got = "";
                try { if (System.Windows.Clipboard.ContainsText()) got = System.Windows.Clipboard.GetText(); } catch { }
                // prev is put back before narrating, so the earlier clipboard text returns even
                // when no selection was found.
                try { if (prev.Length > 0) System.Windows.Clipboard.SetText(prev); } catch { }
                if (string.IsNullOrWhiteSpace(got)) { Log("narrate: no text selected"); return; }
                Narrate(got);
            };
            t.Start();
        }

        /// <summary>Narrate a selection/clipboard text through the player.</summary>
        void Narrate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // The prepared text may differ from the input; both lengths are logged, and nothing is
            // spoken if Prepare leaves only whitespace.
            string said = Narrator.Prepare(text);
            Log($"narrate len={text.Length} -> {said.Length}");
            if (!string.IsNullOrWhiteSpace(said)) _player.SpeakText(said);
        }

        static void TryRunOnStartup()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                // Written only when the Run value is missing, so an existing entry is left as it
                // is; the path is quoted so spaces in it survive.
                if (key != null && key.GetValue("Ducking") == null)
                    key.SetValue("Ducking", "\"" + Environment.ProcessPath + "\"");
            }
            catch { }
        }

        void Application_Exit(object sender, ExitEventArgs e)
        {
            // Errors are swallowed here so exit carries on to the tray cleanup.
            if (_hotkeySource != null) { try { UnregisterHotKey(_hotkeySource.Handle, HOTKEY_NARRATE); _hotkeySource.Dispose(); } catch { } }
            // Hidden before Dispose so the icon leaves the notification area.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        }

        public static void Log(string msg)
        {
            // Stamps time of day only, no date; a failed write is dropped so logging never throws
            // into its callers.
            try { File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] {msg}\n"); } catch { }
        }
    }
}
