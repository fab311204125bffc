/*
 * Shows a paged, filterable public character ranking in a WPF view and opens a single reusable
 * profile window for the row the user picks. The constructor builds the inputs and paging bar,
 * then ModernRankingTable re-lays out the Actions panel and reshapes the table. Search, filter
 * changes and paging set page and call the inherited Reload, while the overridden Read maps the
 * selected indices to query values, fetches JSON through a PublicRankingCache and fills the grid.
 * The response's hasMore and automatic fields then drive the paging buttons and the auto-refresh
 * timer, which runs only while the view is loaded.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace Obronex.Meter;
internal sealed class HomeRankingsView : HomeSiteView {
    // Classements publics : j'utilise les routes Obronex réservées au site (gear/power).
    static readonly PublicRankingCache rankingCache = new(url => http.GetStringAsync(url));
    /// <summary>
    /// A response body larger than MaxResponseContentBufferSize makes GetStringAsync fail rather
    /// than return a cut-off string.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 1_500_000 };
    /// <summary>
    /// Either the injected cache or the shared static one, fixed in the constructor.
    /// </summary>
    readonly PublicRankingCache dataCache;
    /// <summary>
    /// Starts at 60 seconds; Read later switches it to 15 or 60 seconds depending on the response.
    /// </summary>
    readonly DispatcherTimer rankingRefresh = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Counts Read calls still running, so a timer tick does not start another load on top of one
    /// in flight.
    /// </summary>
    int activeRankingReads;
    /// <summary>
    /// URL of the latest Read; RefreshRankings evicts it from the cache so the next load fetches
    /// fresh data.
    /// </summary>
    string lastRankingUrl;
    /// <summary>
    /// The one open profile window, reused across players and cleared when it closes or the view
    /// unloads.
    /// </summary>
    RankingProfileWindow activeProfile;
    readonly TextBox query = new() { Width = 150, MaxLength = 60, ToolTip = "Nom du personnage" };
    // La valeur stockée dans metric prouvée par le site est « power » et « gear » ;
    // les libellés ci-dessous restent la traduction d’affichage.
    readonly ComboBox metric = new() { Width = 110, ItemsSource = new[] { "Puissance", "GS" }, SelectedIndex = 0 };
    /// <summary>
    /// The order must match the area codes array in Read, which is indexed by SelectedIndex.
    /// </summary>
    readonly ComboBox area = new() { Width = 105, ItemsSource = new[] { "Toutes", "Europe", "NA Est", "NA Ouest", "Amérique du Sud", "Asie" }, SelectedIndex = 0 };
    /// <summary>
    /// The order must match the classValue array in Read, which is indexed by SelectedIndex.
    /// </summary>
    readonly ComboBox classes = new()
    {
        Width = 150,
        ItemsSource = new[] { "Toutes les classes", "Gladiateur", "Templier", "Assassin", "Rôdeur", "Sorcier", "Spiritualiste", "Clerc", "Aède", "Pugiliste" },
        SelectedIndex = 0
    };
    /// <summary>
    /// The columns start as #, Personnage, Classe, Serveur, Niv., GS, Puissance; ModernRankingTable
    /// removes and replaces some of them by index.
    /// </summary>
    readonly DataGrid table = HomeSiteTable.Create(
        ("#", "Rank", 48), ("Personnage", "Name", 0), ("Classe", "Class", 105),
        ("Serveur", "Server", 100), ("Niv.", "Level", 45), ("GS", "Gear", 65), ("Puissance", "Power", 90));
    readonly Button previous, next;
    readonly TextBlock pageLabel = new() { Foreground = OverlayUi.Color("#FFFFFF"), VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 10, 0) };
    internal bool AutoRefreshActive => rankingRefresh.IsEnabled;
    /// <summary>
    /// Skipped when the view is hidden or a read is already running, so ticks never stack up
    /// requests.
    /// </summary>
    internal Task RefreshAutomatically() =>
        IsVisible && activeRankingReads == 0 ? RefreshRankings() : Task.CompletedTask;
    Task RefreshRankings()
    {
        // Without this eviction Reload could be served the cached copy of the same URL; before the
        // first Read there is nothing to evict.
        if (lastRankingUrl is not null) dataCache.Remove(lastRankingUrl);
        return Reload();
    }
    /// <summary>
    /// One-based; every new search or filter change resets it to 1.
    /// </summary>
    int page = 1;

    /// <summary>
    /// Rebuilds the Actions panel that the constructor filled, so it must run after the constructor
    /// has placed the inputs and added its own search button.
    /// </summary>
    void ModernRankingTable()
    {
        // A WPF element can have only one parent, so each input is detached from its old field
        // panel before being added to the new layout.
        foreach (Control control in new Control[] { query, metric, area, classes })
            if (control.Parent is Panel parent) parent.Children.Remove(control);
        // Also drops the constructor's search button and field panels; the query and filter event
        // handlers stay attached to the controls.
        Actions.Children.Clear();
        Actions.Orientation = Orientation.Vertical;
        StackPanel titles = new();
        titles.Children.Add(HomeSurface.Title("Les joueurs d’Atréia"));
        titles.Children.Add(HomeSurface.Caption("Un clic sur un joueur pour retrouver son équipement et son build."));
        Actions.Children.Add(titles);
        WrapPanel search = new() { Margin = new Thickness(0, 8, 0, 6) };
        query.Width = 200; query.Height = 32; query.Margin = new Thickness(0, 0, 8, 0); search.Children.Add(query);
        search.Children.Add(OverlayUi.Action("Rechercher", () => { page = 1; _ = Reload(); }, true));
        Actions.Children.Add(search);
        WrapPanel filters = new();
        foreach ((Control control, string label) in new (Control, string)[] { (metric, "Trier par"), (area, "Région"), (classes, "Classe") })
        {
            StackPanel filter = new() { Margin = new Thickness(0, 4, 10, 4) };
            filter.Children.Add(HomeSurface.Caption(label)); filter.Children.Add(control); filters.Children.Add(filter);
        }
        Actions.Children.Add(HomeSurface.Details("Filtres du classement", filters, false));
        // The timer runs only while the view is in the visual tree, which stops polling for a
        // hidden tab.
        Loaded += (_, _) => rankingRefresh.Start();
        Unloaded += (_, _) => rankingRefresh.Stop();
        rankingRefresh.Tick += (_, _) => _ = RefreshAutomatically();
        // Forces a fetch that bypasses the cached copy of the current page.
        search.Children.Add(OverlayUi.Action("↻", () => _ = RefreshRankings()));
        Background = OverlayUi.Color("#101927");
        Margin = new Thickness(12, 12, 12, 10);
        Status.FontSize = 11; Status.Foreground = OverlayUi.Color("#9EB2CD");
        // Removes Serveur (index 3) before Classe (index 2) so the second index still points at
        // the intended column.
        table.Columns.RemoveAt(3);
        table.Columns.RemoveAt(2);
        table.RowHeight = 48; table.RowBackground = OverlayUi.Color("#192638");
        table.AlternatingRowBackground = OverlayUi.Color("#192638");
        table.EnableRowVirtualization = true;
        table.EnableColumnVirtualization = true;
        VirtualizingPanel.SetVirtualizationMode(table, VirtualizationMode.Recycling);
        table.CanUserSortColumns = false;
        // Drops the plain Personnage text column; the template column inserted at the same index
        // replaces it.
        table.Columns.RemoveAt(1);
        // The template binds Initial, Name and Detail from Entry; the clr-namespace mapping names
        // the Obronex.Meter assembly, so RankingAvatarImage resolves only if it is defined there.
        table.Columns.Insert(1, new DataGridTemplateColumn
        {
            Header = "Personnage", MinWidth = 180, Width = new(1, DataGridLengthUnitType.Star),
            CellTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:local=\"clr-namespace:Obronex.Meter;assembly=Obronex.Meter\"><Grid Margin=\"6,0\">" +
                "<Grid.ColumnDefinitions><ColumnDefinition Width=\"40\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>" +
                "<Border Width=\"30\" Height=\"30\" CornerRadius=\"19\" Background=\"#304761\" HorizontalAlignment=\"Left\" VerticalAlignment=\"Center\">" +
                "<Grid><TextBlock Text=\"{Binding Initial}\" FontWeight=\"SemiBold\" Foreground=\"#D9E6FC\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>" +
                "<local:RankingAvatarImage Width=\"30\" Height=\"30\"/></Grid></Border>" +
                "<StackPanel Grid.Column=\"1\" VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Name}\" FontSize=\"12\" FontWeight=\"SemiBold\" Foreground=\"#D4E3FF\" TextTrimming=\"CharacterEllipsis\"/>" +
                "<TextBlock Text=\"{Binding Detail}\" FontSize=\"10\" Foreground=\"#8DA5C7\" Margin=\"0,4,0,0\"/></StackPanel></Grid></DataTemplate>")
        });
        // Enter on a selected row opens that player; marking the key handled keeps the grid from
        // also treating Enter as its own navigation key.
        table.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && table.SelectedItem is Entry selected)
            {
                OpenPlayer(selected);
                e.Handled = true;
            }
        };
        Style rowStyle = new(typeof(DataGridRow));
        rowStyle.Setters.Add(new Setter(CursorProperty, System.Windows.Input.Cursors.Hand));
        rowStyle.Setters.Add(new Setter(Control.BorderBrushProperty, OverlayUi.Color("#101927")));
        rowStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        // Clicking anywhere on a row opens that row's player, so no separate button column is
        // needed.
        rowStyle.Setters.Add(new EventSetter(PreviewMouseLeftButtonUpEvent,
            new System.Windows.Input.MouseButtonEventHandler((s, e) =>
            {
                if (s is DataGridRow row && row.Item is Entry entry) { OpenPlayer(entry); e.Handled = true; }
            })));
        table.RowStyle = rowStyle;
    }
    /// <param name="cache">
    /// Instance `null` : cache statique partagé entre toutes les instances.
    /// </param>
    internal HomeRankingsView(PublicRankingCache cache = null)
    {
        dataCache = cache ?? rankingCache;
        // Une seule fiche de personnage à la fois, réutilisée d’un joueur au
        // suivant : on ferme donc aussi la fiche courante à la sortie de cet
        // onglet (et du site) pour ne pas laisser une fenêtre ouverte derrière.
        Unloaded += (_, _) => { activeProfile?.DisposeProfile(); activeProfile = null; };
        // Styling set here survives ModernRankingTable, which only moves these controls and widens
        // the query box.
        OverlayUi.Input(query); OverlayUi.Input(metric); OverlayUi.Input(area); OverlayUi.Input(classes);
        query.Height = 32; metric.Height = 32; area.Height = 32; classes.Height = 32;
        query.Foreground = metric.Foreground = area.Foreground = classes.Foreground = OverlayUi.Color("#F3F6FF");
        query.Margin = metric.Margin = area.Margin = classes.Margin = new Thickness(0);
        foreach ((Control control, string label) in new (Control, string)[]
        {
            (query, "Personnage"), (metric, "Trier par"), (area, "Région"), (classes, "Classe")
        })
        {
            StackPanel field = new() { Margin = new Thickness(0, 0, 8, 8) };
            field.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = OverlayUi.Color("#A6B6CC"), Margin = new Thickness(2, 0, 0, 5) });
            field.Children.Add(control);
            Actions.Children.Add(field);
        }
        Button search = OverlayUi.Action("Rechercher", () => { page = 1; _ = Reload(); }, true);
        search.Height = 32; search.VerticalAlignment = VerticalAlignment.Bottom; search.Margin = new Thickness(0, 0, 0, 8);
        Actions.Children.Add(search);
        // Enter in the name box searches from page 1, like the search button.
        query.KeyDown += (_, e) => { if (e.Key == Key.Enter) { page = 1; _ = Reload(); } };
        // The handlers are attached after the initial SelectedIndex is set, so building the view
        // does not trigger a load by itself.
        foreach (ComboBox box in new[] { metric, area, classes })
            box.SelectionChanged += (_, _) => { page = 1; _ = Reload(); };
        ModernRankingTable();
        Grid grid = new();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(table);
        StackPanel controls = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // Clamped so page never drops below 1.
        previous = OverlayUi.Action("← Précédent", () => { page = Math.Max(1, page - 1); _ = Reload(); });
        // No upper bound here; the button is enabled only when the last response reported hasMore.
        next = OverlayUi.Action("Suivant →", () => { page++; _ = Reload(); });
        controls.Children.Add(previous); controls.Children.Add(pageLabel); controls.Children.Add(next);
        Grid.SetRow(controls, 1); grid.Children.Add(controls);
        // Places the table and paging bar in row 2 of the hosting panel, below the rows used by
        // the base view.
        Grid.SetRow(grid, 2); Children.Add(grid);
    }

    /// <summary>
    /// current reports whether this read is still the latest one; a stale read drops its result
    /// instead of overwriting newer data.
    /// </summary>
    protected override async Task Read(CancellationToken token, Func<bool> current)
    {
        activeRankingReads++;
        try
        {
            // Both paging buttons stay disabled until a response has been parsed, so the user
            // cannot page while a load is in flight.
            previous.IsEnabled = next.IsEnabled = false;
            // Mapping des valeurs prouvées par les boutons du site Obronex. Le libellé est l’ordre visible des chips.
            string metricValue = metric.SelectedIndex == 0 ? "power" : "gear";
            // Math.Max turns a missing selection (-1) into index 0; for example, index 2 (NA Est)
            // gives "nae".
            string areaValue = new[] { "all", "eu", "nae", "naw", "la", "as" }[Math.Max(0, area.SelectedIndex)];
            // Each value lines up with the classes labels, so the first value goes with "Toutes
            // les classes" and index 6 (Spiritualiste) gives "Elementalist".
            string classValue = new[]
            {
                "", "Gladiator", "Templar", "Assassin", "Ranger", "Sorcerer",
                "Elementalist", "Cleric", "Chanter", "Fighter"
            }[Math.Max(0, classes.SelectedIndex)];
            string url = PublicRankingCache.PathFor(page, metricValue, areaValue, classValue, query.Text);
            // Recorded before the fetch, so a manual refresh during a slow request still evicts
            // this URL.
            lastRankingUrl = url;
            using JsonDocument document = JsonDocument.Parse(await dataCache.Get(url, token));
            // Another read may have started while waiting; its newer result must not be replaced
            // by this one.
            if (!current()) return;
            var root = document.RootElement;
            // ToArray runs the lazy Select now, while the JsonDocument is still alive; elements
            // read after disposal would fail.
            table.ItemsSource = root.GetProperty("entries").EnumerateArray().Select(e => new Entry(
                Text(e, "rank"), Text(e, "name"), Text(e, "classKey"), Text(e, "serverName"),
                Text(e, "level"), Number(e, "itemLevel"), Number(e, "combatPower"), Text(e, "shard"), Text(e, "serverId"), Text(e, "characterId"), Text(e, "profileImage"))).ToArray();
            previous.IsEnabled = page > 1;
            // Next stays enabled only when hasMore is the JSON literal true; a missing field or
            // any other value ends paging.
            next.IsEnabled = root.TryGetProperty("hasMore", out var more) && more.ValueKind == JsonValueKind.True;
            pageLabel.Text = "Page " + page;
            bool auto = root.TryGetProperty("automatic", out var policy) && policy.ValueKind == JsonValueKind.Object;
            // A response with an automatic object switches polling to 15 seconds; without one it
            // goes back to 60.
            rankingRefresh.Interval = TimeSpan.FromSeconds(auto ? 15 : 60);
            // A "disabled" status stops the timer until the view is loaded again.
            bool disabled = auto && policy.TryGetProperty("status", out var adaptive) && adaptive.GetString() == "disabled";
            if (disabled)
                rankingRefresh.Stop();
            Status.Text = Number(root, "total") + " personnages · Chargé à " + DateTime.Now.ToString("HH:mm") + (disabled ? "" : " · Actualisation auto");
            // The tooltip quotes the interval just set, for example "toutes les 15 secondes".
            Status.ToolTip = "Même classement Obronex, avec les filtres choisis." + (disabled ? "" : " Rafraîchissement toutes les " +
                rankingRefresh.Interval.TotalSeconds + " secondes tant que l’onglet est visible.");
        }
        finally { activeRankingReads--; }
    }
    /// <summary>
    /// Moves the open profile to the new player and brings it forward, creating a window only when
    /// none is open.
    /// </summary>
    void OpenPlayer(Entry selected)
    {
        // Une seule fiche à la fois : on la réutilise d’un joueur au suivant plutôt
        // que d’empiler une fenêtre par joueur ouvert.
        if (activeProfile is not null)
        {
            activeProfile.SelectPlayer(selected);
            activeProfile.Show();
            activeProfile.Activate();
            return;
        }
        // With the view's window as Owner, the profile stays above it.
        RankingProfileWindow profile = new(selected) { Owner = Window.GetWindow(this), RetainOnClose = true };
        activeProfile = profile;
        // The identity check keeps a late Closed event from clearing a newer profile stored in
        // activeProfile.
        profile.Closed += (_, _) => { if (activeProfile == profile) activeProfile = null; };
        profile.Show();
    }
    /// <summary>
    /// Stops polling and disposes the profile window before the base view cleans up.
    /// </summary>
    public override void Dispose()
    {
        rankingRefresh.Stop();
        activeProfile?.DisposeProfile();
        activeProfile = null;
        base.Dispose();
    }
    /// <summary>
    /// Every field stays a string as read from the response, so the grid shows values without
    /// formatting them again.
    /// </summary>
    internal record Entry(string Rank, string Name, string Class, string Server, string Level, string Gear,
        string Power, string Shard, string ServerId, string CharacterId, string Portrait = null)
    {
        /// <summary>
        /// For example, class "ranger" on a server "S" gives "Rôdeur · S".
        /// </summary>
        public string Detail => HomeRankingsView.ClassName(Class) + " · " + Server;
        /// <summary>
        /// Takes a whole text element so an accented or multi-code-unit first letter is not split;
        /// blank names show "?".
        /// </summary>
        public string Initial => string.IsNullOrWhiteSpace(Name) ? "?"
            : System.Globalization.StringInfo.GetNextTextElement(Name);
    }

    /// <summary>
    /// Translates the label from LiveIdentityResolver.ClassLabel into French; a label with no case
    /// here falls back to the raw value passed in, not to the label.
    /// </summary>
    static string ClassName(string value) => LiveIdentityResolver.ClassLabel(value) switch
    {
        "gladiator" => "Gladiateur",
        "templar" => "Templier",
        "ranger" => "Rôdeur",
        "sorcerer" => "Sorcier",
        "elementalist" => "Spiritualiste",
        "cleric" => "Clerc",
        "chanter" => "Aède",
        "fighter" => "Pugiliste",
        _ => value
    };
}
