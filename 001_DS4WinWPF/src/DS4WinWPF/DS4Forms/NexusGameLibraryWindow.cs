/*
 * Builds a WPF dialog that lists locally installed Steam and Epic games, lets the user pick a game
 * executable, and hands it to the main window's game-profile wizard. Discover runs ReadGames on a
 * worker thread, stores the result in inventory, and the search box filters that list into the
 * list box. Selecting a game loads its cached artwork and probes for executables on a worker
 * thread. Two generation counters stamp each async request, so results that arrive after a newer
 * request or after the window closes are dropped. A one-second timer, running from Loaded until
 * Closed, rewrites a line naming each connected controller's profile path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DS4Windows;
using Microsoft.Win32;

namespace DS4WinWPF.DS4Forms;

/// <summary>
/// Read-only Steam and Epic discovery.  No shell verb, process launch, account,
/// or network access is performed.  The executable chosen here is handed to the
/// normal profile wizard.
/// </summary>
internal sealed class NexusGameLibraryWindow : Window
{
    /// <summary>
    /// Executable is filled only for Epic entries whose launch file exists; Steam entries leave it
    /// null, so selecting them triggers a folder scan instead. Artwork comes only from the Steam
    /// cache.
    /// </summary>
    private sealed record Game(string Name, string Folder, string? Executable, string? Artwork)
    {
        /// <summary>
        /// The list box has no item template or display path, so it shows each game through this
        /// name.
        /// </summary>
        public override string ToString() => Name;
    }

    private readonly MainWindow main;
    private readonly ListBox games = new() { MinHeight = 180, MaxHeight = 280, Margin = new(0, 10, 0, 10) };
    private readonly ComboBox executables = new() { MinWidth = 200, Margin = new(0, 10, 0, 10) };
    private readonly TextBox search = new() { Margin = new(0, 10, 0, 0), ToolTip = "Search installed games" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Image artwork = new() { Height = 120, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new(0, 8, 0, 8) };
    private readonly TextBlock applied = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
    /// <summary>
    /// Holds the full unfiltered scan result; the list box only ever receives filtered copies.
    /// Discover replaces it as a whole rather than editing it.
    /// </summary>
    private List<Game> inventory = [];
    // Refresh and Close advance both counters, Browse only selectionGeneration. Explicit
    // executable browsing therefore invalidates any rapid game-selection probe that is still
    // running, and leaves a running game scan alone.
    private int discoveryGeneration, selectionGeneration;
    /// <summary>
    /// Set once in the Closed handler; every async continuation checks it before touching controls.
    /// </summary>
    private bool closed;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so LiveTick can write to the text block directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer liveTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    public NexusGameLibraryWindow(MainWindow main)
    {
        this.main = main;
        Title = "Nexus Game Library";
        Width = 820;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "NexusDialogStyle");
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;

        // The returned container receives every control below, in the order they are added, top to
        // bottom.
        var root = NexusWorkspaceUi.Setup(this, "Game Library", 820, 800);
        games.SetResourceReference(BackgroundProperty, "CardBackgroundColor");
        games.SetResourceReference(BorderBrushProperty, "BorderColor");
        ScrollViewer.SetHorizontalScrollBarVisibility(games, ScrollBarVisibility.Disabled);
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(artwork, System.Windows.Media.BitmapScalingMode.Fant);
        root.Children.Add(new TextBlock
        {
            Text = "Discover local Steam and Epic installations. Select the actual game executable before creating an Auto Profiles rule. Cached artwork is used when available; discovery does not download or launch anything.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 10, 0, 0),
        });
        root.Children.Add(applied);
        root.Children.Add(new TextBlock { Text = "Search Games" });
        root.Children.Add(search);
        root.Children.Add(games);
        root.Children.Add(artwork);
        root.Children.Add(new TextBlock { Text = "Game Executable" });
        root.Children.Add(executables);
        var actions = new WrapPanel();
        root.Children.Add(actions);
        // Refresh goes through AddAsyncButton, so the button stays disabled until its scan
        // finishes.
        AddAsyncButton(actions, "Refresh", Discover);
        AddButton(actions, "Browse Executable…", () =>
        {
            var picker = new OpenFileDialog { Filter = "Game executable|*.exe" };
            if (picker.ShowDialog(this) == true)
            {
                // A manually selected file cancels any Steam/Epic executable probe
                // that the new SelectionChanged event has just started.
                selectionGeneration++;
                games.SelectedItem = null;
                executables.ItemsSource = new[] { picker.FileName };
                executables.SelectedIndex = 0;
                status.Text = "Manual executable selected. Review its path before creating a rule.";
            }
        });
        AddButton(actions, "Create Game Profile…", () =>
        {
            // The path is checked again here because it may have been deleted or moved since it
            // was listed or picked.
            if (executables.SelectedItem is not string executable ||
                !File.Exists(executable))
            {
                status.Text = "Select an executable first.";
                return;
            }
            // Closing first runs the Closed handler, which stops the timer and invalidates any
            // scan still pending before the wizard opens.
            Close();
            main.OpenNexusGameWizard(executable);
        });
        root.Children.Add(status);
        // Each keystroke filters from the full inventory again; an empty search matches every
        // game, since Contains with an empty string is true.
        search.TextChanged += (_, _) => games.ItemsSource = inventory.Where(g =>
            g.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
        games.SelectionChanged += async (_, _) =>
        {
            // Incrementing before any await means an older probe that finishes later sees a
            // mismatch and discards its result.
            int request = ++selectionGeneration;
            // Cleared before the null check, so deselecting a game also leaves no stale
            // executables or artwork.
            executables.ItemsSource = Array.Empty<string>();
            artwork.Source = null;
            if (games.SelectedItem is not Game game) return;
            try
            {
                // File.Exists returns false for a null path, so Epic games and Steam games without
                // cached art skip loading.
                if (File.Exists(game.Artwork))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // Release the file handle while retaining a fully
                    // decoded artwork frame after Steam replaces the cache.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(game.Artwork!);
                    image.EndInit();
                    artwork.Source = image;
                }
            }
            catch
            {
                // Artwork is optional.
                artwork.Source = null;
            }
            status.Text = "Finding executables…";
            try
            {
                string[] candidates = await Task.Run(() =>
                {
                    try
                    {
                        // A known Epic executable skips the scan. Otherwise the scan recurses up
                        // to depth 8 and skips reparse points such as junctions. Take runs before
                        // OrderBy, so a folder with 400 executables yields the first 150 in
                        // enumeration order, sorted afterwards, not the 150 alphabetically first.
                        return string.IsNullOrEmpty(game.Executable)
                            ? Directory.EnumerateFiles(game.Folder, "*.exe",
                                new EnumerationOptions
                                {
                                    RecurseSubdirectories = true,
                                    IgnoreInaccessible = true,
                                    AttributesToSkip = FileAttributes.ReparsePoint,
                                    MaxRecursionDepth = 8,
                                }).Take(150)
                                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray()
                            : new[] { game.Executable! };
                    }
                    catch
                    {
                        // A user may still choose the file manually.
                        return Array.Empty<string>();
                    }
                });
                // The result is applied only if the window is still open, no newer selection or
                // Browse has occurred, and this same game is still selected.
                if (!closed && request == selectionGeneration && ReferenceEquals(games.SelectedItem, game))
                {
                    executables.ItemsSource = candidates;
                    // A lone candidate is selected automatically; with several, none is selected,
                    // so the user has to choose.
                    executables.SelectedIndex = candidates.Length == 1 ? 0 : -1;
                    status.Text = candidates.Length == 0 ? "No executable found. Browse to it manually." : "Select the game executable, rather than its installer or crash reporter. The profile wizard checks existing rules.";
                }
            }
            catch (Exception exception)
            {
                if (!closed && request == selectionGeneration)
                    status.Text = $"Executable search failed: {exception.Message}";
            }
        };
        // The timer starts with the window, and the first scan runs without a Refresh click.
        Loaded += async (_, _) =>
        {
            liveTimer.Tick += LiveTick;
            liveTimer.Start();
            await Discover();
        };
        // Unhooking Tick as well as stopping the timer leaves nothing calling into this window
        // after it closes.
        Closed += (_, _) =>
        {
            closed = true;
            discoveryGeneration++;
            selectionGeneration++;
            liveTimer.Stop();
            liveTimer.Tick -= LiveTick;
        };
    }

    /// <summary>
    /// Synchronous actions report exceptions in the status line instead of letting them reach the
    /// dispatcher.
    /// </summary>
    private void AddButton(Panel panel, string text, Action action)
    {
        var button = MakeButton(panel, text);
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { status.Text = exception.Message; }
        };
    }

    /// <summary>
    /// The button is disabled for the whole await. After close, neither the status nor the button
    /// is touched.
    /// </summary>
    private void AddAsyncButton(Panel panel, string text, Func<Task> action)
    {
        var button = MakeButton(panel, text);
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception exception)
            {
                if (!closed) status.Text = exception.Message;
            }
            finally
            {
                if (!closed) button.IsEnabled = true;
            }
        };
    }

    private System.Windows.Controls.Button MakeButton(Panel panel, string text)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = text,
            Margin = new(0, 0, 8, 12),
            Padding = new Thickness(12, 8, 12, 8),
        };
        button.SetResourceReference(StyleProperty, "BridgeSecondaryButtonStyle");
        panel.Children.Add(button);
        return button;
    }

    private async Task Discover()
    {
        // Advancing selectionGeneration too discards any executable probe started against the list
        // being replaced.
        int request = ++discoveryGeneration;
        selectionGeneration++;
        inventory = [];
        games.ItemsSource = null;
        executables.ItemsSource = Array.Empty<string>();
        artwork.Source = null;
        status.Text = "Scanning installed-game manifests…";
        // Fills the controller line at once rather than waiting up to a second for the first tick.
        LiveTick(null, EventArgs.Empty);
        try
        {
            var found = await Task.Run(ReadGames);
            // A newer Refresh bumps discoveryGeneration. This stale result is
            // then dropped rather than overwriting the current list.
            if (closed || request != discoveryGeneration) return;
            inventory = found;
            // Applies whatever search text is current, so a filter typed while the scan ran is
            // kept.
            games.ItemsSource = inventory.Where(g => g.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
            status.Text = $"{inventory.Count} games found. Use Browse for other launchers or custom installs.";
        }
        catch (Exception exception)
        {
            if (!closed && request == discoveryGeneration)
                status.Text = $"Game discovery failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Lists each slot from 0 up to the controller limit that holds a controller. For example,
    /// controllers in slots 0 and 2 give "Controller 1: A · Controller 3: B". With no root hub, no
    /// slot qualifies.
    /// </summary>
    private void LiveTick(object? sender, EventArgs e)
    {
        // Presentation only while the user is looking.  Nothing polls or hooks in
        // the background after the window closes.
        applied.Text = "Currently Applied Profiles: " + string.Join(" · ",
            Enumerable.Range(0, ControlService.CURRENT_DS4_CONTROLLER_LIMIT)
                .Where(i => App.rootHub?.DS4Controllers[i] is not null)
                .Select(i => $"Controller {i + 1}: {Global.ProfilePath[i]}"));
        // With no slots included, the join is empty and only the prefix remains, which is detected
        // here.
        if (applied.Text == "Currently Applied Profiles: ")
            applied.Text = "No Connected Controllers · Connect a controller to see its applied profile.";
    }

    /// <summary>
    /// Runs on a worker thread and touches no controls. Each source and each manifest has its own
    /// try, so an unreadable file skips only itself. The same game found by both launchers appears
    /// twice.
    /// </summary>
    private static List<Game> ReadGames()
    {
        var result = new List<Game>();
        try
        {
            // GetValue returns null when the key is missing, so a machine without Steam skips
            // straight to Epic.
            if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steam &&
                !string.IsNullOrWhiteSpace(steam))
            {
                // Full paths in a case-insensitive set, so a library listed in both the registry
                // and libraryfolders.vdf, with either separator, is scanned once.
                var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(steam) };
                string library = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(library))
                {
                    // Takes every quoted "path" value. The VDF text stores backslashes doubled, so
                    // C:\\Games becomes C:\Games before normalising.
                    foreach (Match match in Regex.Matches(File.ReadAllText(library), "\"path\"\\s*\"([^\"]+)\""))
                        roots.Add(Path.GetFullPath(match.Groups[1].Value.Replace(@"\\", @"\")));
                }
                foreach (string root in roots)
                {
                    string apps = Path.Combine(root, "steamapps");
                    if (!Directory.Exists(apps)) continue;
                    foreach (string manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
                    {
            try
            {
                string text = File.ReadAllText(manifest);
                // Returns the first quoted value for the key, or an empty string when the key is
                // absent, since a failed match's group value is empty.
                string Field(string name) => Regex.Match(text, $"\"{name}\"\\s*\"([^\"]+)\"").Groups[1].Value;
                string folder = Path.Combine(apps, "common", Field("installdir"));
                if (!Directory.Exists(folder)) continue;
                string appId = Field("appid");
                // Artwork is looked up under the main Steam folder for every library. It takes the
                // first top-level file whose name starts with the app id and contains
                // library_600x900.
                string cacheRoot = Path.Combine(steam, "appcache", "librarycache");
                string? cache = Directory.Exists(cacheRoot)
                    ? Directory.EnumerateFiles(cacheRoot, appId + "*library_600x900*", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault()
                    : null;
                // Executable stays null, so selecting a Steam game scans its install folder.
                result.Add(new Game(Field("name"), folder, null, cache));
            }
            catch { }
                    }
                }
            }
        }
        catch { }
        try
        {
            // Epic keeps one JSON manifest per installed game, with the .item extension, under the
            // common application data folder.
            string epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (Directory.Exists(epic))
            {
                foreach (string item in Directory.EnumerateFiles(epic, "*.item"))
                {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(item));
                var root = document.RootElement;
                // GetProperty throws when a key is missing; the catch below then skips only this
                // manifest.
                string folder = root.GetProperty("InstallLocation").GetString()!;
                if (!Directory.Exists(folder)) continue;
                string relative = root.GetProperty("LaunchExecutable").GetString()!;
                string executable = Path.Combine(folder, relative);
                result.Add(new Game(root.GetProperty("DisplayName").GetString()!, folder,
                    File.Exists(executable) ? executable : null, null));
            }
            catch { }
                }
            }
        }
        catch { }
        // Sorting ignores case, so Steam and Epic entries interleave alphabetically rather than in
        // source order.
        return result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
