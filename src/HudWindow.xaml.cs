using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace Ducking
{
    // The HUD. The ducks ARE the navigation and STAY VISIBLE: there is one per session,
    // until it's hidden or closed. The info line shows the selected one's message.
    public partial class HudWindow : Window
    {
        private readonly Player _player;
        private readonly System.Windows.Threading.DispatcherTimer _heat;
        private string? _selectedRepo;            // which duck the text line is showing
        private bool _repositioning = false;      // re-entrancy guard for Reposition()

        private readonly Dictionary<string, BitmapImage?> _iconCache = new();

        // A session that's just been clicked to speak stays HIDDEN until it FINISHES.
        // It doesn't pop back up on the intermediate events.
        // repo -> the time it was clicked. Sweep releases it after 45 s.
        private readonly Dictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);

        public HudWindow(Player player)
        {
            InitializeComponent();
            _player = player;
            _heat = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // Every 15 s: release stale pending repos and redraw, so the heat colours fade even
            // with no new events.
            _heat.Tick += (s, e) => { SweepPending(); if (IsVisible) RebuildTabs(); };
            _heat.Start();
            SizeChanged += (s, e) => Reposition();
        }

        // New/updated notification: add a duck for this repo + seed the info line.
        public void AddOrUpdate(Item it)
        {
            // Removing the repo from pending first is what lets RebuildTabs include its duck
            // again.
            _pending.Remove(it.repo);   // a fresh finish for a speaking repo finally SHOWS its duck
            _selectedRepo = it.repo;
            RebuildTabs();
            ShowDetail(it.repo);
            ShowPaused(false);
            if (!IsVisible) Show();
            // Reposition runs after Show, since the size and layout are only known once the window
            // is visible.
            Reposition();               // the window grows with each duck; keep it glued to the corner
            // Toggling Topmost re-asserts the z-order; ShowActivated=False keeps focus where it
            // was.
            Topmost = false; Topmost = true;   // re-raise over the taskbar, WITHOUT stealing focus
        }

        // Keep this session's duck HIDDEN while its sound is on (clicked to speak).
        public void MarkPending(string repo) { _pending[repo] = DateTime.UtcNow; if (IsVisible) RebuildTabs(); }

        private void SweepPending()
        {
            if (_pending.Count == 0) return;
            var now = DateTime.UtcNow;
            // ToList takes a snapshot of the keys first, because AddOrUpdate removes from _pending
            // inside this loop.
            foreach (var repo in _pending.Where(kv => (now - kv.Value).TotalSeconds > 45).Select(kv => kv.Key).ToList())
            {
                // AddOrUpdate also selects the repo and shows the window, so a release behaves
                // like a fresh event.
                if (Store.ByRepo.TryGetValue(repo, out var it)) AddOrUpdate(it);   // release: show its (already-finished) duck
                else _pending.Remove(repo);
            }
        }

        // The summarizer just finished for this duck. Refresh the line if this is
        // the one being shown.
        public void UpdateSummary(Item it)
        {
            if (_selectedRepo == it.repo) ShowDetail(it.repo);
        }

        public void MarkRead(List<string> repos)
        {
            if (IsVisible) RebuildTabs();
        }

        public void RemoveTabs(List<string> repos)
        {
            // This check must come before the rebuild; afterwards the removed repo may already be
            // gone from the store.
            var hadSel = _selectedRepo != null && repos.Contains(_selectedRepo);
            RebuildTabs();
            if (hadSel)
            {
                var first = FirstVisible();
                // Selection falls to the first visible duck. With none left, the text is cleared
                // and the panel hides rather than sit empty.
                if (first != null) { Select(first.repo); }
                else
                {
                    _selectedRepo = null; RepoText.Text = ""; LineText.Text = "";
                    if (IsVisible) Hide();
                }
            }
        }

        // Manual toggle: show the newest visible notification, else an empty line.
        // The ducks themselves only ever come from real events.
        public void ToggleManual()
        {
            if (IsVisible) { Hide(); return; }
            var first = FirstVisible();
            _selectedRepo = first?.repo;
            RebuildTabs();
            if (_selectedRepo != null) ShowDetail(_selectedRepo);
            else { RepoText.Text = ""; LineText.Text = ""; }
            Show();
            Reposition();
            Topmost = false; Topmost = true;   // raise over the taskbar without stealing focus
        }

        // Redraw the duck icons (animal changed) without changing selection.
        public void RefreshTabsPublic() { RebuildTabs(); }

        /// <summary>
        /// Store order decides which duck is "first". Hidden and pending repos are both skipped,
        /// matching RebuildTabs.
        /// </summary>
        private Item? FirstVisible() => Store.Items().FirstOrDefault(i => !i.hidden && !_pending.ContainsKey(i.repo));

        private void RebuildTabs()
        {
            Tabs.Children.Clear();
            foreach (var it in Store.Items())
                if (!it.hidden && !_pending.ContainsKey(it.repo)) Tabs.Children.Add(BuildTab(it));   // _pending = muted, hidden until done
        }

        private Border BuildTab(Item it)
        {
            var icon = new Image { Width = 18, Height = 18, Source = IconFor(Config.AnimalFor(it.repo, it.sound)), Stretch = Stretch.Uniform };
            var chip = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(7), Margin = new Thickness(3),
                Background = new SolidColorBrush(Heat(it)), Cursor = System.Windows.Input.Cursors.Hand,
                Child = icon, Tag = it.repo,
                ToolTip = it.repo + (it.read ? " · read" : ""),
            };
            if (it.repo == _selectedRepo)
            {
                chip.BorderBrush = Brushes.White;
                chip.BorderThickness = new Thickness(2);
            }
            // The lambda captures this item's repo, so each chip selects its own session.
            chip.MouseLeftButtonUp += (s, e) => { Select(it.repo); Opener.Open(it.file, it.cwd, it.repo); };
            var menu = new ContextMenu();
            var hideItem = new MenuItem { Header = "Hide until next message" };
            hideItem.Click += (s, e) => HideRepo(it.repo);
            menu.Items.Add(hideItem);
            chip.ContextMenu = menu;
            return chip;
        }

        // Hide this session's duck (it looks like it died). Shows again when it
        // emits another notification, exactly like a fresh message.
        private void HideRepo(string repo)
        {
            Store.HideRepo(repo);
            // The selection check happens after Store.HideRepo, but it only compares names, so the
            // order here doesn't matter.
            var hadSel = (repo == _selectedRepo);
            RebuildTabs();
            if (hadSel)
            {
                var first = FirstVisible();
                if (first != null) Select(first.repo);
                else
                {
                    _selectedRepo = null; RepoText.Text = ""; LineText.Text = "";
                    if (IsVisible) Hide();
                }
            }
        }

        private void Select(string repo)
        {
            _selectedRepo = repo;
            RebuildTabs();
            ShowDetail(repo);
        }

        private void ShowDetail(string repo)
        {
            if (Store.ByRepo.TryGetValue(repo, out var it))
            {
                RepoText.Text = it.repo;
                // The summary is preferred once it has arrived; until then the raw text shows.
                LineText.Text = !string.IsNullOrEmpty(it.summary) ? it.summary : (it.text ?? "");
            }
            UpdateFullColor();
        }

        private void UpdateFullColor()
        {
            // The Full button turns green only when the player already holds full audio for the
            // selected item.
            bool green = _selectedRepo != null && Store.ByRepo.TryGetValue(_selectedRepo, out var it) && _player.HasFull(it);
            FullBtn.Foreground = new SolidColorBrush(green ? Color.FromRgb(68, 204, 68) : Color.FromRgb(230, 230, 230));
        }

        // A full-detail voice is ready for this repo; recheck the light.
        public void FullReady(string repo)
        {
            if (repo == _selectedRepo) UpdateFullColor();
        }

        // Duck heat: fresh = yellow, fading darker over 10 min. Read → dark grey.
        private static Color Heat(Item it)
        {
            if (it.read) return Color.FromRgb(22, 22, 22);
            // it.ts is in Unix milliseconds. For example, 5 minutes old gives t = 0.5 →
            // RGB(183,133,23). At 10 minutes or more it stays at RGB(122,67,16).
            double mins = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - it.ts) / 60000.0;
            double t = Math.Max(0, Math.Min(1, mins / 10.0));
            byte r = (byte)(245 - 123 * t);
            byte g = (byte)(200 - 133 * t);
            byte b = (byte)(30 - 14 * t);
            return Color.FromRgb(r, g, b);
        }

        // The animal's png from icons/; fallback bell.
        private BitmapImage? IconFor(string sound)
        {
            // An empty sound name falls back to the bell icon. A missing png also loads bell.png
            // but is cached under its own key.
            var key = string.IsNullOrEmpty(sound) ? "bell" : sound;
            if (_iconCache.TryGetValue(key, out var cached)) return cached;
            var path = Path.Combine(AppContext.BaseDirectory, "icons", key + ".png");
            if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "icons", "bell.png");
            BitmapImage? img = null;
            // OnLoad reads the file fully at EndInit, so the file isn't kept locked. A failed load
            // caches null, and the file isn't retried.
            try { img = new BitmapImage(); img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.UriSource = new Uri(path); img.EndInit(); }
            catch { }
            _iconCache[key] = img;
            return img;
        }

        // The window auto-grows with each duck, so re-glue it to the bottom-right
        // corner of the work area, keeping its top on screen.
        private void Reposition()
        {
            // Setting Left/Top can raise SizeChanged, which calls back in here; the flag stops
            // that recursion.
            if (_repositioning) return;
            _repositioning = true;
            try
            {
                // UpdateLayout forces ActualWidth and ActualHeight to be current before they are
                // used.
                UpdateLayout();
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - ActualWidth - 12;
                double top = wa.Bottom - ActualHeight - 12;
                // With many ducks the window can be taller than the work area; the top is clamped
                // 8 px below the top edge.
                if (top < wa.Top + 8) top = wa.Top + 8;
                Top = top;
            }
            finally { _repositioning = false; }
        }

        private void Min_Click(object sender, RoutedEventArgs e) { Hide(); }

        private void ShowPaused(bool paused)
        {
            PauseBars.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
            ResumeTri.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (_player.IsPaused) { _player.Resume(); ShowPaused(false); }
            else { _player.Pause(); ShowPaused(true); }
        }

        /// <summary>
        /// Stop always resets the icon to the pause bars, so a later play doesn't show a stale
        /// resume triangle.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e) { _player.Stop(); ShowPaused(false); }

        private void Replay_Click(object sender, RoutedEventArgs e)
        {
            if (!GuardSpeak()) return;
            Item? it = null;
            if (_selectedRepo != null) Store.ByRepo.TryGetValue(_selectedRepo, out it);
            // With nothing selected, the first stored item is used.
            if (it == null) { var all = Store.Items(); if (all.Count > 0) it = all[0]; }
            App.Log("replay click -> " + (it?.repo ?? "(no item)"));
            if (it != null) _player.Replay(it);
        }

        private void Full_Click(object sender, RoutedEventArgs e)
        {
            if (!GuardSpeak()) return;
            Item? it = null;
            if (_selectedRepo != null) Store.ByRepo.TryGetValue(_selectedRepo, out it);
            if (it == null) { var all = Store.Items(); if (all.Count > 0) it = all[0]; }
            // Full is skipped for items with no text, so there is never an empty full read.
            if (it != null && !string.IsNullOrWhiteSpace(it.text)) { App.Log("full click -> " + it.repo); _player.PlayFull(it); }
        }

        // While don't-speak is on, the speech row is dimmed. Its buttons first offer to
        // switch speak mode back on. The duck buttons still work.
        public void ApplyDontSpeak()
        {
            PlayRow.Opacity = Config.DontSpeak ? 0.25 : 1.0;
        }

        private bool GuardSpeak()
        {
            if (!Config.DontSpeak) return true;
            var r = System.Windows.MessageBox.Show(
                "Ducking is in don't-speak mode — Kokoro is paused to save RAM.\n\nShall I open speak mode?",
                "Ducking", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // SetDontSpeak(false) on Yes turns speech back on before the click carries on.
            if (r != System.Windows.MessageBoxResult.Yes) return false;
            ((App)System.Windows.Application.Current).SetDontSpeak(false);
            return true;
        }
    }
}
