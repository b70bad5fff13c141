/*
 * Lists every known project with a combo box of available animals, and lets the user add a
 * project-to-animal pair by name. The project list merges repos from stored items with keys
 * already in Config.Animals. Any selection writes Config.Animals, saves the config and refreshes
 * the HUD tabs, so a change takes effect at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ducking;

// Per-project animal, configured from the hamburger.
public partial class SettingsWindow : System.Windows.Window
{
    private readonly HudWindow _hud;
    /// <summary>
    /// Loaded once at construction; the new-animal picker and every row's combo are filled from it.
    /// </summary>
    private readonly List<string> _pool;

    public SettingsWindow(HudWindow hud)
    {
        InitializeComponent();
        _hud = hud;
        _pool = AnimalAssign.Available();
        foreach (var a in _pool) NewAnimal.Items.Add(a);
        // Preselects the first animal so Add works without a choice; with an empty pool nothing is
        // selected and Add returns early.
        if (NewAnimal.Items.Count > 0) NewAnimal.SelectedIndex = 0;
        Populate();
    }

    private void Populate()
    {
        // Cleared first because Add calls Populate again to rebuild every row.
        Rows.Children.Clear();
        // Case-insensitive sorted set, so "MyApp" and "myapp" produce a single row.
        var repos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in Store.Items()) repos.Add(it.repo!);
        foreach (var k in Config.Animals.Keys) repos.Add(k);

        if (repos.Count == 0)
        {
            Rows.Children.Add(new TextBlock
            {
                Text = "No projects yet — they appear here as Claude Code finishes tasks.",
                Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)),
                FontSize = 12,
                Margin = new Thickness(2, 8, 2, 8),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        foreach (var repo in repos) Rows.Children.Add(Row(repo));
    }

    private System.Windows.UIElement Row(string repo)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var name = new TextBlock
        {
            Text = repo,
            Foreground = new SolidColorBrush(Color.FromRgb(0xe8, 0xe8, 0xe8)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0)
        };
        System.Windows.Controls.Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        var combo = new ComboBox { Width = 130 };
        foreach (var a in _pool) combo.Items.Add(a);
        // Explicit config wins, then the stored item's sound, else empty.
        var current = Config.Animals.TryGetValue(repo, out var cur) ? cur
            : (Store.ByRepo.TryGetValue(repo, out var it) ? it.sound : null) ?? "";
        // Set before the SelectionChanged handler is attached, so preselecting does not trigger a
        // save; a name missing from the pool leaves the combo blank.
        if (!string.IsNullOrEmpty(current) && _pool.Contains(current)) combo.SelectedItem = current;
        combo.SelectionChanged += (s, e) =>
        {
            if (combo.SelectedItem is string a && !string.IsNullOrEmpty(a))
            {
                Config.Animals[repo] = a;
                Config.Save();
                _hud.RefreshTabsPublic();
            }
        };
        System.Windows.Controls.Grid.SetColumn(combo, 1);
        grid.Children.Add(combo);
        return grid;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var name = (NewName.Text ?? "").Trim();
        if (name.Length == 0 || NewAnimal.SelectedItem is not string a) return;
        // An existing name is overwritten with the new animal.
        Config.Animals[name] = a;
        Config.Save();
        NewName.Text = "";
        Populate();
        _hud.RefreshTabsPublic();
    }
}
