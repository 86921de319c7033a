/*
 * Runs the main window's state: the active access profile, its catalogue, the filtered item grid
 * and home shelves, playback and the programme guide. Selecting a profile first restores the
 * cached catalogue and guide data. Refresh then rebuilds Items, CatalogRows and the shelves from
 * _catalog combined with that profile's watch records. Play, format test and reconnect share
 * _playGate, a one-slot semaphore, and each kind of async work owns a cancellation source that is
 * replaced when a newer request starts. A one-second dispatcher timer refreshes the clock, seek
 * bar and guide text, saves progress, and schedules guide refreshes and catalogue checks; player
 * fault and end events are posted back to the application dispatcher.
 */
namespace Lornelix.Windows;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lornelix.Core;
using Lornelix.Infrastructure;

/// <summary>
/// Owns the shared HttpClient, the player, the timer and every cancellation source, and releases
/// them in Dispose.
/// </summary>
public sealed class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Wraps one live MediaItem with flags the channel list binds to. IsCurrent is set when rows
    /// are rebuilt and after playback starts; IsFavorite is set by Refresh from the profile's watch
    /// records.
    /// </summary>
    public sealed class ChannelRow : Observable
    {
        private bool _current;
        private bool _favorite;

        public ChannelRow(MediaItem item) => Item = item;
        public MediaItem Item { get; }

        public bool IsCurrent
        {
            get => _current;
            set => Set(ref _current, value);
        }

        public bool IsFavorite
        {
            get => _favorite;
            set
            {
                // FavoriteSymbol is computed, so its change is raised only when the favorite flag
                // really changed.
                if (Set(ref _favorite, value)) Changed(nameof(FavoriteSymbol));
            }
        }

        public string FavoriteSymbol => IsFavorite ? "♥" : "♡";
    }

    /// <summary>
    /// Ids of items whose watch record has Favorite set, rebuilt on every Refresh; read by
    /// FavoriteGlyph, the channel rows and the Favoritos shelf.
    /// </summary>
    private HashSet<string> _favoriteIds = [];
    /// <summary>
    /// Items per CatalogRow; starts at 1 and is changed only through SetCatalogColumns, which keeps
    /// it between 1 and 12.
    /// </summary>
    private int _catalogColumns;
    private readonly HttpClient _http;
    private readonly SafeLog _log;
    private readonly ContentService _provider;
    private readonly PlaybackCoordinator _coordinator;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Each source is cancelled, disposed and replaced when a new operation of its kind starts, so
    /// tokens captured by older calls read as cancelled: _loading covers catalogue and episode
    /// loads, _playback covers play, test and reconnect, _guide covers full guide refreshes, and
    /// _channelRequest covers single-channel guide fetches.
    /// </summary>
    private CancellationTokenSource _loading = new();
    private CancellationTokenSource _playback = new();
    private CancellationTokenSource _guide = new();
    private CancellationTokenSource _channelRequest = new();
    private readonly bool _autoGuide;
    /// <summary>
    /// Both schedule fields start at the default value, so the first timer tick starts a guide
    /// refresh and a catalogue check at once.
    /// </summary>
    private DateTimeOffset _nextGuideUpdate;
    private DateTimeOffset _nextCatalogCheck;
    /// <summary>
    /// Count of LoadCatalogAsync calls in flight; automatic checks are skipped while it is above
    /// zero.
    /// </summary>
    private int _catalogLoads;
    /// <summary>
    /// Per-channel guide entries for the live item playing or selected; cleared whenever the
    /// selection, the playback or the profile changes.
    /// </summary>
    private IReadOnlyList<EpgEntry> _channelGuide = [];
    /// <summary>
    /// Fallback text for Now when the current item has no guide entries; guide refreshes overwrite
    /// it with their outcome.
    /// </summary>
    private string _epgMessage;
    /// <summary>
    /// One slot only: CurrentCount of zero means a play, format test or reconnect is in progress,
    /// which SaveProgress, ReconnectAsync and OnPlaybackEnded check before acting.
    /// </summary>
    private readonly SemaphoreSlim _playGate = new(1, 1);
    /// <summary>
    /// Full item list of the active profile and the source of every filter; Items holds filtered
    /// copies that also carry watch progress.
    /// </summary>
    private List<MediaItem> _catalog = [];
    private IReadOnlyList<EpgEntry> _epg = [];
    private readonly MultiEpgService _externalGuide;
    private GuideSnapshot? _external;
    private EpgPreferences _guidePreferences;
    /// <summary>
    /// _playing and _playingProfile are set together only after a stream starts; the profile id
    /// keeps saved progress on the profile that played the item and lets reconnects refuse after a
    /// profile switch.
    /// </summary>
    private MediaItem? _playing;
    private string? _playingProfile;
    private string _filter = "Todos";

    private List<ChannelRow> _allChannels = [];
    private string _categorySearch = "";
    private string _liveCategorySearch = "";
    private string _channelSearch = "";
    private string _liveCategory = "Todas as categorias";

    public MainViewModel(string? dataFolder = null, bool autoGuide = true)
    {
        // All data lives under one folder, the local application data directory unless the caller
        // passes another; storage and logs are both created there.
        string folder = dataFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaDex");
        Store = new Storage(folder, new DpapiProtector());
        _log = new SafeLog(Path.Combine(folder, "logs"));
        // One client is shared by the content, guide and artwork services, with decompression on
        // and a two-minute timeout; Dispose releases it.
        _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromMinutes(2) };
        _provider = new ContentService(_http, Store, _log);
        _externalGuide = new MultiEpgService(_http, Store, _log);
        Artwork = new ArtworkService(_http, Store);
        Player = new VlcPlayer();
        // Both handlers post their work to the application dispatcher before touching view-model
        // state.
        Player.Faulted += OnPlaybackError;
        Player.Ended += OnPlaybackEnded;
        _coordinator = new PlaybackCoordinator(Player);
        _autoGuide = autoGuide;
        _catalogColumns = 1;
        _guidePreferences = new EpgPreferences();
        _epgMessage = "Selecione um canal para ver a programação.";
        Settings = Store.Settings();
        // The saved volume is written to the field and pushed to the player directly, before any
        // profile is selected.
        _volume = Settings.Volume;
        Player.Volume = _volume;
        // Error is passed to every async command as its failure callback, so failures end in a log
        // entry and a Status message.
        LoadCommand = new AsyncCommand(LoadAsync, Error);
        PlayCommand = new AsyncCommand(PlaySelectedAsync, Error);
        TestFormatsCommand = new AsyncCommand(TestFormatsAsync, Error);
        RefreshEpgCommand = new AsyncCommand(RefreshGuideNowAsync, Error);
        // Favorite is enabled only while an item is selected or playing; UpdateCatalogRows asks
        // WPF to re-query command states.
        FavoriteCommand = new RelayCommand(ToggleFavorite, HasCurrentItem);
        PauseCommand = new RelayCommand(Player.Pause);
        StopCommand = new RelayCommand(Stop);
        // Ticks every second on the dispatcher that created the view model; see OnTimerTick.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTimerTick;
        _timer.Start();
        foreach (AccessProfile profile in Store.Profiles())
            Profiles.Add(profile);
        // Restores the last active profile id and falls back to the first profile when it is
        // missing or deleted; the assignment runs the full SelectedProfile setter.
        string? active = Store.Cached<string>("app:active-profile", bypass: true);
        SelectedProfile = Profiles.FirstOrDefault(x => x.Id == active) ?? Profiles.FirstOrDefault();
        _log.Write("app.start");
    }

    public IReadOnlyList<ChannelRow> LiveChannels { get; private set; } = [];
    public IReadOnlyList<string> LiveCategories { get; private set; } = [];

    /// <summary>
    /// The "all categories" entry stays visible whatever is typed, and an empty search matches
    /// every category because Contains("") is true.
    /// </summary>
    public IReadOnlyList<string> VisibleLiveCategories => [.. LiveCategories.Where(x => x == "Todas as categorias" || x.Contains(LiveCategorySearch, StringComparison.CurrentCultureIgnoreCase))];

    public IReadOnlyList<string> VisibleCategories => [.. Categories.Where(x => x == "Todas as categorias" || x.Contains(CategorySearch, StringComparison.CurrentCultureIgnoreCase))];

    public string CategorySearch
    {
        get => _categorySearch;
        set
        {
            if (Set(ref _categorySearch, value ?? "")) Changed(nameof(VisibleCategories));
        }
    }

    public string LiveCategorySearch
    {
        get => _liveCategorySearch;
        set
        {
            if (Set(ref _liveCategorySearch, value ?? "")) Changed(nameof(VisibleLiveCategories));
        }
    }

    public string ChannelSearch
    {
        get => _channelSearch;
        set
        {
            // Channel search only refilters the channel rows; the catalogue grid is not refreshed.
            if (Set(ref _channelSearch, value ?? "")) FilterChannels();
        }
    }

    public string LiveCategory
    {
        get => _liveCategory;
        set
        {
            if (Set(ref _liveCategory, value ?? "Todas as categorias")) FilterChannels();
        }
    }

    private bool _liveSession;
    /// <summary>
    /// True only while something plays and the last started item was live; _liveSession is not
    /// cleared on stop, but IsPlaybackActive then hides it.
    /// </summary>
    public bool IsLiveSession => IsPlaybackActive && _liveSession;

    private bool _isBrowsingPlayback;
    /// <summary>
    /// The live page shows for the live section, or while a live session plays and the user has not
    /// left it to browse.
    /// </summary>
    public bool IsLivePage => CurrentSection == "TV ao vivo" || (IsLiveSession && !IsBrowsingPlayback);

    public bool IsBrowsingPlayback
    {
        get => _isBrowsingPlayback;
        private set
        {
            if (Set(ref _isBrowsingPlayback, value))
            {
                Changed(nameof(IsHome));
                Changed(nameof(IsLivePage));
            }
        }
    }

    /// <summary>
    /// While playback runs, browsing flags the session so IsHome can be true while playback goes on
    /// in the background.
    /// </summary>
    public void Browse(string section)
    {
        IsBrowsingPlayback = IsPlaybackActive;
        Filter(section);
    }

    /// <summary>
    /// Leaves browse mode and re-raises IsPlaybackActive so views bound to it re-evaluate even
    /// though its value is unchanged.
    /// </summary>
    public void ExpandPlayback()
    {
        IsBrowsingPlayback = false;
        Changed(nameof(IsPlaybackActive));
    }

    private bool _liveFavoritesOnly;
    public bool LiveFavoritesOnly
    {
        get => _liveFavoritesOnly;
        set
        {
            if (Set(ref _liveFavoritesOnly, value)) FilterChannels();
        }
    }

    public IReadOnlyList<ProgramRow> LivePrograms { get; private set; } = [];
    /// <summary>
    /// The current programme is the first row on air; the next one is the first row that is not on
    /// air.
    /// </summary>
    public string CurrentProgram => LivePrograms.FirstOrDefault(x => x.IsCurrent)?.Title ?? "Programação indisponível";
    public string CurrentProgramTime => LivePrograms.FirstOrDefault(x => x.IsCurrent)?.TimeRange ?? "";
    public string NextProgram => LivePrograms.FirstOrDefault(x => !x.IsCurrent)?.Title ?? "Próximo programa indisponível";
    public string NextProgramTime => LivePrograms.FirstOrDefault(x => !x.IsCurrent)?.TimeRange ?? "";
    public bool HasLivePrograms => LivePrograms.Count > 0;
    /// <summary>
    /// Progress is the percentage of the programme already elapsed, kept between 0 and 100.
    /// </summary>
    public sealed record ProgramRow(string Title, string TimeRange, bool IsCurrent, double Progress);

    /// <summary>
    /// Flips the favorite flag in the item's watch record, creating a blank record when none
    /// exists, then refreshes without resetting the scroll or writing a status message.
    /// </summary>
    public void ToggleChannelFavorite(ChannelRow row)
    {
        var profile = SelectedProfile;
        if (profile is null)
            return;
        // A blank record uses MinValue for LastPlayed, which keeps it out of Recentes, since that
        // filter requires a later date.
        var current = Store.Watches(profile.Id).FirstOrDefault(x => x.ItemId == row.Item.Id) ?? new(profile.Id, row.Item.Id, false, 0, 0, DateTimeOffset.MinValue);
        Store.SaveWatch(current with { Favorite = !current.Favorite });
        Refresh(reset: false);
    }

    /// <summary>
    /// Only a live item yields an id; it marks the current channel row and lets SwitchChannelAsync
    /// skip the channel already playing.
    /// </summary>
    public string? CurrentChannelId => _playing?.Kind == ContentKind.Live ? _playing.Id : null;

    public sealed record HomeShelf(string Title, IReadOnlyList<MediaItem> Titles, string Section = "Todos");

    public string LiveChannelSummary => $"{LiveChannels.Count} canais";
    public string FeaturedDescription => string.IsNullOrWhiteSpace(FeaturedItem?.Summary) ? "" : FeaturedItem.Summary;
    public ObservableCollection<HomeShelf> HomeShelves { get; } = [];
    public ObservableCollection<MediaItem> FeaturedChannels { get; } = [];
    public bool IsHome => _filter == "Todos" && string.IsNullOrWhiteSpace(Search) && SelectedCategory == "Todas as categorias" && (!IsPlaybackActive || IsBrowsingPlayback);
    private MediaItem? _featured;
    /// <summary>
    /// Falls back from the rotated pick to the selection, then the first movie or series, then the
    /// first item; it is null when Items is empty.
    /// </summary>
    public MediaItem FeaturedItem => _featured ?? SelectedItem ?? Items.FirstOrDefault(x => x.Kind is ContentKind.Movie or ContentKind.Series) ?? Items.FirstOrDefault()!;
    public bool ReduceMotion => Store.Preference<bool>("ui:reduce-motion");
    public void AppearanceChanged() => Changed(nameof(ReduceMotion));

    /// <summary>
    /// Cycles through the first 12 movies and series in Items. With 5 choices and the pick at index
    /// 4, direction 1 gives (4+1+5)%5 = 0 and wraps around; from index 0, direction -1 gives
    /// (0-1+5)%5 = 4. An item not among the choices gives index -1, so direction 1 lands on 0.
    /// </summary>
    public void RotateFeatured(int direction = 1)
    {
        MediaItem[] choices = [.. Items.Where(x => x.Kind is ContentKind.Movie or ContentKind.Series).Take(12)];
        // With fewer than two choices there is nothing to rotate.
        if (choices.Length < 2)
            return;
        int index = Array.FindIndex(choices, x => x.Id == FeaturedItem?.Id);
        _featured = choices[(index + direction + choices.Length) % choices.Length];
        Changed(nameof(FeaturedItem));
        Changed(nameof(FeaturedDescription));
    }

    public Storage Store { get; }
    public ArtworkService Artwork { get; }
    public ObservableCollection<string> Categories { get; } = ["Todas as categorias"];
    private string _selectedCategory = "Todas as categorias";
    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // A null category becomes "all categories", and any change refreshes with a scroll
            // reset.
            if (Set(ref _selectedCategory, value ?? "Todas as categorias")) Refresh();
        }
    }

    /// <summary>
    /// On the series page, the count is labelled as titles once Items holds episodes (after a
    /// series was opened) and as series otherwise.
    /// </summary>
    public string CatalogSummary => IsMoviesPage
        ? MovieCount
        : IsSeriesPage
            ? $"{Items.Count} {(Items.Any(x => x.Kind == ContentKind.Episode) ? "títulos" : "séries")}"
            : $"{Items.Count} títulos · {_filter}";

    /// <summary>
    /// Writes the backing fields directly so Refresh runs once rather than once per setter, then
    /// raises each change by hand. Only the sort of the current poster page is reset.
    /// </summary>
    public void ResetMovieFilters()
    {
        _search = "";
        _selectedCategory = "Todas as categorias";
        if (IsSeriesPage) _seriesSort = "Ordem da fonte";
        else _movieSort = "Ordem da fonte";
        Changed(nameof(Search));
        Changed(nameof(SelectedCategory));
        Changed(nameof(MovieSort));
        Changed(nameof(PosterSort));
        Refresh();
    }
    public string SectionTitle => _filter switch { "Todos" => "Seu catálogo", "Continuar" => "Continuar assistindo", _ => _filter };
    public string CurrentSection => _filter;
    public bool IsMoviesPage => _filter == "Filmes";
    public bool IsSeriesPage => _filter == "Séries";
    public bool IsPosterPage => IsMoviesPage || IsSeriesPage;
    public string PosterSort
    {
        // On the series page the series sort is used; elsewhere the movie sort, whose own setter
        // runs Refresh.
        get => IsSeriesPage ? _seriesSort : MovieSort;
        set
        {
            if (IsSeriesPage) { if (Set(ref _seriesSort, value)) Refresh(); }
            else MovieSort = value;
            // Raised on every assignment so the shared sort control stays in step with whichever
            // sort was written.
            Changed(nameof(PosterSort));
        }
    }
    private string _movieSort = "Ordem da fonte";
    private string _seriesSort = "Ordem da fonte";
    public IReadOnlyList<string> MovieSortOptions { get; } = ["Ordem da fonte", "Título: A–Z", "Título: Z–A"];
    public string MovieSort
    {
        get => _movieSort;
        set { if (Set(ref _movieSort, value)) Refresh(); }
    }
    public string MovieCount => $"{Items.Count} filmes";
    public string EmptyTitle => Search.Length > 0 ? "Nenhum resultado" : _filter switch { "Favoritos" => "Seus favoritos ficam aqui", "Recentes" => "Seu histórico fica aqui", "Continuar" => "Continue de onde parou", _ => "Seu catálogo começa aqui" };
    public string EmptyMessage => Search.Length > 0 ? "Experimente outro título ou categoria." : _filter switch { "Favoritos" => "Selecione um título e marque a estrela.", "Recentes" => "Os títulos reproduzidos aparecerão aqui.", "Continuar" => "Filmes e episódios iniciados aparecerão aqui.", _ => "Adicione um acesso ou ajuste os filtros." };

    /// <summary>
    /// Seeking needs a non-live item, active playback, a known duration and a native player that
    /// reports the stream as seekable.
    /// </summary>
    public bool CanSeek => _playing is not null && _playing.Kind != ContentKind.Live && IsPlaybackActive && Player.DurationMs > 0 && Player.Native.IsSeekable;
    public bool IsSeeking { get; set; }
    private double _seekPercent;
    public double SeekPercent
    {
        get => _seekPercent;
        set => Set(ref _seekPercent, Math.Clamp(value, 0, 100));
    }
    /// <summary>
    /// Converts the percentage to milliseconds: a 3,600,000 ms title at 25% seeks to 900,000 ms.
    /// Clearing IsSeeking lets the timer resume moving SeekPercent.
    /// </summary>
    public void CommitSeek()
    {
        if (CanSeek)
            Player.Seek((long)(Player.DurationMs * SeekPercent / 100));
        IsSeeking = false;
    }

    /// <summary>
    /// Zeroes the saved position so the item drops out of Continuar, which needs more than 5000 ms,
    /// while the favorite flag and LastPlayed stay.
    /// </summary>
    public void RemoveFromContinue()
    {
        if (SelectedProfile is not { } profile || SelectedItem is not { Kind: not ContentKind.Live } item)
            return;
        // Stop runs first because it saves the live position; reading the record afterwards keeps
        // that save from overwriting the zero.
        if (_playing?.Id == item.Id) Stop();
        var watch = Store.Watches(profile.Id).FirstOrDefault(x => x.ItemId == item.Id);
        if (watch is null)
            return;
        Store.SaveWatch(watch with { PositionMs = 0 });
        Refresh(reset: false);
        Status = "Removido de Continuar assistindo. Favorito e histórico preservados.";
    }
    public string SelectionTitle => _playing?.Name ?? SelectedItem?.Name ?? "Escolha o que assistir";
    public string SelectionGroup => _playing?.Group ?? SelectedItem?.Group ?? "TV ao vivo, filmes e séries em um só lugar.";
    /// <summary>
    /// The label prefers the selected item, while title and group prefer the playing one.
    /// </summary>
    public string SelectionLabel => (SelectedItem ?? _playing)?.KindLabel.ToUpperInvariant() ?? "SUA EXPERIÊNCIA";
    public string FavoriteGlyph => (_playing ?? SelectedItem) is { } current && _favoriteIds.Contains(current.Id) ? "★" : "☆";

    private bool _isPlaybackActive;
    /// <summary>
    /// CanSeek, IsHome and IsLiveSession read this flag, so their changes are raised with it.
    /// </summary>
    public bool IsPlaybackActive
    {
        get => _isPlaybackActive;
        private set
        {
            if (Set(ref _isPlaybackActive, value))
            {
                Changed(nameof(CanSeek));
                Changed(nameof(IsHome));
                Changed(nameof(IsLiveSession));
            }
        }
    }
    public IReadOnlyList<CatalogRow> CatalogRows { get; private set; } = [];
    /// <summary>
    /// Changes only when rows are rebuilt with a reset, giving views a signal to scroll back to the
    /// top.
    /// </summary>
    public int CatalogScrollRevision { get; private set; }
    public bool HasCatalogItems => Items.Count > 0;
    public string CatalogUpdated
    {
        get
        {
            // Shows the last successful sync stored in the profile's catalog-sync preference, in
            // local time.
            if (SelectedProfile is { } profile &&
                Store.Preference<CatalogSyncState>("catalog-sync:" + profile.Id)?.LastSuccess is { } last)
                return $"Catálogo atualizado em {last.ToLocalTime():dd/MM/yyyy HH:mm}";
            return "Catálogo salvo · atualização diária automática";
        }
    }

    /// <summary>
    /// Skipped after disposal, while a load runs or without a profile; otherwise IsDue on the
    /// stored sync state decides whether an automatic load starts. It is called by the timer once a
    /// minute and after each profile switch.
    /// </summary>
    public async Task CheckDailyCatalogAsync()
    {
        if (_disposed || _catalogLoads > 0 || SelectedProfile is not { } profile)
            return;
        var sync = Store.Preference<CatalogSyncState>("catalog-sync:" + profile.Id) ?? new(null, null);
        if (sync.IsDue(DateTimeOffset.UtcNow))
            await LoadCatalogAsync(automatic: true);
    }

    public EpgPreferences GuidePreferences => _guidePreferences;
    /// <summary>
    /// Empty until an external guide snapshot exists.
    /// </summary>
    public IReadOnlyList<GuideChannel> GuideChannels => _external?.Channels ?? [];
    /// <summary>
    /// Prefers the playing item and returns it only when it is live.
    /// </summary>
    public MediaItem? GuideItem
    {
        get
        {
            MediaItem? current = _playing ?? SelectedItem;
            return current?.Kind == ContentKind.Live ? current : null;
        }
    }

    /// <summary>
    /// Saves the options for the profile and drops the old snapshot so entries from the previous
    /// options disappear; with autoGuide on, a forced refresh rebuilds it.
    /// </summary>
    public void ConfigureGuide(EpgPreferences options)
    {
        if (SelectedProfile is not { } profile)
            return;
        Store.SavePreference("epg:" + profile.Id, options);
        _guidePreferences = options;
        _external = null;
        if (_autoGuide)
            _ = RefreshGuideAsync(force: true);
    }

    public VlcPlayer Player { get; }
    public ObservableCollection<AccessProfile> Profiles { get; } = [];
    public ObservableCollection<MediaItem> Items { get; } = [];
    public PlayerSettings Settings { get; private set; }

    public AccessProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Re-assigning the same profile does nothing.
            if (!Set(ref _selectedProfile, value))
                return;

            // Stopping first saves progress against the old profile; the catalogue source is
            // replaced so in-flight loads for the old profile are cancelled.
            Stop();
            _loading.Cancel();
            _loading.Dispose();
            _loading = new();
            SelectedItem = null;
            _featured = null;
            // Guide options are per profile; defaults are used when none are stored or no profile
            // is selected.
            _guidePreferences = value == null ? new() : Store.Preference<EpgPreferences>("epg:" + value.Id) ?? new();
            // Runs once per profile, marked by the epg-v4 preference flag: it enables the external
            // guide and fills six source slots, keeping existing sources by position. With two
            // stored sources, slots 0–1 keep them and slots 2–5 take defaults[2] to defaults[5].
            if (value is not null && !Store.Preference<bool>("epg-v4:" + value.Id))
            {
                EpgSource[] previous = _guidePreferences.Sources ?? [];
                EpgSource[] defaults = MultiEpgService.Defaults;
                _guidePreferences = _guidePreferences with
                {
                    Enabled = true,
                    Sources = [.. Enumerable.Range(0, 6)
                        .Select(i => i < previous.Length ? previous[i] : defaults[i])]
                };
                // With no stored sources the whole default array is used instead of the six-slot
                // mix.
                if (previous.Length == 0)
                    _guidePreferences = _guidePreferences with { Sources = defaults };
                Store.SavePreference("epg:" + value.Id, _guidePreferences);
                Store.SavePreference("epg-v4:" + value.Id, true);
            }
            // Pending guide requests belong to the old profile and are cancelled before cached
            // data is swapped in.
            _guide.Cancel();
            _channelRequest.Cancel();
            _channelGuide = [];
            // Restores the cached catalogue, then rebuilds categories before Refresh so the
            // category list matches the new items.
            _catalog = value == null ? [] : Store.Cached<List<MediaItem>>(value.Id + ":catalog", true) ?? [];
            RebuildCategories();
            _epg = value == null ? [] : Store.Cached<List<EpgEntry>>(value.Id + ":epg", true) ?? [];
            _external = value == null ? null : Store.Cached<GuideSnapshot>(value.Id + ":external-guide", true);
            if (value is not null) // Store only a long-lived, non-secret active-profile hint in this private application database; never save passwords here.
                Store.Cache("app:active-profile", value.Id, TimeSpan.FromDays(36500));
            Refresh();
            UpdateEpg();
            Changed(nameof(CatalogUpdated));
            Status = value == null
                ? "Adicione um acesso ou uma lista autorizada para começar."
                : _catalog.Count > 0
                    ? $"{_catalog.Count} títulos restaurados. Use Atualizar catálogo para buscar alterações."
                    : "Este acesso ainda não tem catálogo salvo. Clique em Atualizar catálogo.";
            if (_autoGuide && value is not null)
                _ = RefreshGuideAsync();
            if (_autoGuide && value is not null)
                _ = Dispatcher.CurrentDispatcher.BeginInvoke(new Action(async () =>
                {
                    try { await CheckDailyCatalogAsync(); } catch (OperationCanceledException) { }
                }), DispatcherPriority.Background);
        }
    }

    private AccessProfile? _selectedProfile;

    public MediaItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Only a real change cancels the previous channel's guide request, clears its entries,
            // updates the display and starts a fetch for the new item.
            if (Set(ref _selectedItem, value))
            {
                _channelRequest.Cancel();
                _channelGuide = [];
                SelectionChanged();
                UpdateEpg();
                if (_autoGuide)
                    _ = LoadChannelGuideAsync();
            }
        }
    }

    private MediaItem? _selectedItem;
    /// <summary>
    /// Raises every display property that depends on the selected or playing item.
    /// </summary>
    private void SelectionChanged()
    {
        Changed(nameof(FeaturedItem));
        Changed(nameof(FeaturedDescription));
        Changed(nameof(SelectionTitle));
        Changed(nameof(SelectionGroup));
        Changed(nameof(SelectionLabel));
        Changed(nameof(FavoriteGlyph));
        Changed(nameof(CurrentChannelId));
    }
    public string Clock => DateTimeOffset.Now.ToString("dd/MM/yyyy · HH:mm:ss");

    private string _search = "";
    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Refresh(); }
    }

    /// <summary>
    /// Busy is derived from the Status prefix: "Carregando catálogo…" or "Reconectando…" count as
    /// busy, "Reprodução parada." does not.
    /// </summary>
    public bool IsBusy => new[] { "Carregando", "Conectando", "Testando", "Reconectando" }.Any(x => Status.StartsWith(x, StringComparison.OrdinalIgnoreCase));

    private string _status = "Adicione um acesso autorizado para começar.";
    public string Status { get => _status; private set { if (Set(ref _status, value)) Changed(nameof(IsBusy)); } }
    private string _now = "Selecione um canal para ver a programação.";
    public string Now { get => _now; private set => Set(ref _now, value); }
    private string _timeline = "";
    public string Timeline { get => _timeline; private set => Set(ref _timeline, value); }
    private int _volume = 70;
    public int Volume
    {
        get => _volume;
        // The player volume follows each change; the value is persisted by Configure and Dispose.
        set { if (Set(ref _volume, value)) Player.Volume = value; }
    }

    public ICommand LoadCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand FavoriteCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand TestFormatsCommand { get; }
    public ICommand RefreshEpgCommand { get; }

    /// <summary>
    /// Logs the exception, then shows an ArgumentException message as is, an
    /// UnauthorizedAccessException as refused access, and anything else as a generic failure.
    /// </summary>
    internal void Error(Exception e)
    {
        _log.Write("operation.failure", e);
        Status = e is ArgumentException
            ? e.Message
            : e is UnauthorizedAccessException
                ? "O provedor recusou o acesso. Confira usuário e senha."
                : "Operação falhou. Confira a conexão e consulte Diagnóstico. Nenhuma credencial é incluída no log.";
    }

    public Task LoadAsync() => LoadCatalogAsync();

    /// <summary>
    /// Reports fixed progress steps; the only real work is loading the catalogue when a profile is
    /// selected and Items is empty. Yield lets the first report render, and the short delays space
    /// out the later ones.
    /// </summary>
    public async Task PrepareContentAsync(IProgress<(double Percent, string Operation)>? progress = null)
    {
        progress?.Report((18, "Conectando ao servidor"));
        await Task.Yield();
        progress?.Report((42, "Autenticando acesso"));
        if (SelectedProfile is not null && !HasCatalogItems)
        {
            progress?.Report((62, "Carregando categorias"));
            await LoadCatalogAsync();
        }
        progress?.Report((78, "Carregando canais, filmes e séries"));
        await Task.Delay(120);
        progress?.Report((92, "Carregando programação EPG"));
        await Task.Delay(120);
        progress?.Report((100, "Finalizando"));
    }

    private async Task LoadCatalogAsync(bool automatic = false)
    {
        if (SelectedProfile is not { } profile)
            return;
        // Automatic loads never start while another is running; manual loads cancel the previous
        // one through _loading instead.
        if (automatic && _catalogLoads > 0)
            return;
        // Decremented in the finally block, which also runs on the early returns inside try and
        // catch.
        _catalogLoads++;
        // Capture the active navigation state and persist a cooldown before the user can navigate away.
        string category = SelectedCategory;
        string channelCategory = LiveCategory;
        string channelSearch = ChannelSearch;
        var sync = Store.Preference<CatalogSyncState>("catalog-sync:" + profile.Id) ?? new(null, null);
        // The 30-minute RetryAfter is stored before the request, so a failed load leaves the
        // cooldown in place for the next due check.
        Store.SavePreference("catalog-sync:" + profile.Id, sync with { RetryAfter = DateTimeOffset.UtcNow.AddMinutes(30) });
        _loading.Cancel();
        _loading.Dispose();
        _loading = new();
        CancellationToken ct = _loading.Token;
        Status = "Carregando catálogo…";
        // Episodes cached from earlier series lookups are read before loading; afterwards only
        // those whose parent series is still in the new catalogue are merged back.
        MediaItem[] retainedEpisodes = Store.Cached<List<MediaItem>>(profile.Id + ":catalog", true)?
            .Where(x => x.Kind == ContentKind.Episode && x.ParentId.Length > 0).ToArray() ?? [];
        try
        {
            // Task.Run keeps the provider call off the UI thread; the result is ignored if the
            // profile changed while it ran.
            IReadOnlyList<MediaItem> loaded = await Task.Run(() => _provider.GetCatalogAsync(profile, ct), ct);
            ct.ThrowIfCancellationRequested();
            if (SelectedProfile?.Id != profile.Id)
                return;
            HashSet<string> parents = [.. loaded.Where(x => x.Kind == ContentKind.Series).Select(x => x.Id)];
            // DistinctBy keeps the first item for each id, so a freshly loaded item wins over a
            // retained episode that has the same id.
            _catalog = [.. loaded.Concat(retainedEpisodes.Where(x => parents.Contains(x.ParentId))).DistinctBy(x => x.Id)];
            Store.Cache(profile.Id + ":catalog", _catalog, TimeSpan.FromHours(6));
            Status = $"{_catalog.Count} títulos carregados.";
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // If a newer load cancelled this one in the meantime, the cancellation propagates and
            // the rest is skipped.
            ct.ThrowIfCancellationRequested();
            if (SelectedProfile?.Id != profile.Id)
                return;
            _log.Write("catalog.offline", error);
            // Offline fallback: the cached catalogue is kept; without one, the error is reported
            // and categories are not rebuilt.
            var cached = Store.Cached<List<MediaItem>>(profile.Id + ":catalog", true);
            if (cached is null)
            {
                Error(error);
                return;
            }
            _catalog = cached;
            Status = "Catálogo salvo mantido. Nova tentativa automática em 30 minutos.";
        }
        finally { _catalogLoads--; }
        // RebuildCategories resets the category, the channel category and the channel search, so
        // an automatic load puts back the user's choices when they still exist.
        RebuildCategories();
        if (automatic)
        {
            if (Categories.Contains(category))
                SelectedCategory = category;
            if (LiveCategories.Contains(channelCategory))
                LiveCategory = channelCategory;
            ChannelSearch = channelSearch;
        }
        // A manual load scrolls back to the top; an automatic one leaves the position.
        Refresh(reset: !automatic);
        Changed(nameof(CatalogUpdated));
        // The guide is refreshed last because the external guide is built from the new catalogue.
        if (_autoGuide)
            await RefreshGuideAsync();
    }

    /// <summary>
    /// Raises every page flag for the new section, resets the category field without its setter,
    /// then rebuilds categories and refreshes once.
    /// </summary>
    public void Filter(string name)
    {
        _filter = name;
        Changed(nameof(IsMoviesPage));
        Changed(nameof(IsSeriesPage));
        Changed(nameof(IsLivePage));
        Changed(nameof(IsPosterPage));
        Changed(nameof(PosterSort));
        Changed(nameof(SectionTitle));
        _selectedCategory = "Todas as categorias";

        RebuildCategories();
        Refresh();
    }

    /// <summary>
    /// Builds the categories from the current section's items and rebuilds the channel rows from
    /// every live item.
    /// </summary>
    private void RebuildCategories()
    {
        IEnumerable<MediaItem> source = _filter switch
        {
            "TV ao vivo" => _catalog.Where(x => x.Kind == ContentKind.Live),
            "Filmes" => _catalog.Where(x => x.Kind == ContentKind.Movie),
            "Séries" => SeriesCatalogItems(),
            _ => _catalog
        };
        // Distinct non-blank groups, sorted case-insensitively in the current culture.
        string[] groups = [.. source.Select(x => x.Group).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)];
        Categories.Clear();
        Categories.Add("Todas as categorias");
        foreach (string group in groups) Categories.Add(group);
        _selectedCategory = "Todas as categorias";
        Changed(nameof(SelectedCategory));
        // Raised again after pending data-binding work has run, so the category selector shows the
        // reset value once it has re-read the rebuilt list.
        _ = Dispatcher.CurrentDispatcher.BeginInvoke(() => Changed(nameof(SelectedCategory)), DispatcherPriority.DataBind);
        Changed(nameof(VisibleCategories));
        // Live channels have their own categories and search; restricting them to the Browse filter hides valid EPG rows.
        MediaItem[] channels = [.. _catalog.Where(x => x.Kind == ContentKind.Live)];
        // Rows are created fresh with IsCurrent set; their favorite flags are applied by Refresh.
        _allChannels = [.. channels.Select(x => new ChannelRow(x) { IsCurrent = x.Id == CurrentChannelId })];
        LiveCategories = ["Todas as categorias", .. channels.Select(x => x.Group).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)];
        // Channel category and search go back to their defaults whenever the rows are rebuilt.
        _liveCategory = "Todas as categorias";
        _channelSearch = "";
        Changed(nameof(LiveCategory)); Changed(nameof(ChannelSearch)); Changed(nameof(LiveCategories)); Changed(nameof(VisibleLiveCategories));
        FilterChannels();
    }

    /// <summary>
    /// Returns series plus episodes whose parent series is not in the catalogue; an episode of a
    /// listed series stays hidden, while one added without its series appears.
    /// </summary>
    private IEnumerable<MediaItem> SeriesCatalogItems()
    {
        HashSet<string> parents = [.. _catalog.Where(x => x.Kind == ContentKind.Series).Select(x => x.Id)];
        return _catalog.Where(x => x.Kind == ContentKind.Series || (x.Kind == ContentKind.Episode && !parents.Contains(x.ParentId)));
    }

    /// <summary>
    /// A row must pass all three filters: favorites-only, an exact category match, and a
    /// case-insensitive name search.
    /// </summary>
    private void FilterChannels()
    {
        LiveChannels = [.. _allChannels.Where(x => (!LiveFavoritesOnly || x.IsFavorite) && (LiveCategory == "Todas as categorias" || x.Item.Group == LiveCategory) &&
            (string.IsNullOrWhiteSpace(ChannelSearch) || x.Item.Name.Contains(ChannelSearch, StringComparison.CurrentCultureIgnoreCase)))];
        Changed(nameof(LiveChannels));
        Changed(nameof(LiveChannelSummary));
    }

    /// <summary>
    /// Does nothing for the channel already playing; a cancellation means a newer switch took over
    /// and is ignored, and other failures go to Error.
    /// </summary>
    public async Task SwitchChannelAsync(ChannelRow row)
    {
        if (CurrentChannelId == row.Item.Id)
            return;
        try
        {
            await PlayItemAsync(row.Item);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            Error(e);
        }
    }
    /// <summary>
    /// Loads the watch records, updates favorites and channel rows, filters and sorts _catalog into
    /// Items, then rebuilds the rows and home shelves; reset controls the scroll reset.
    /// </summary>
    private void Refresh(bool reset = true)
    {
        var watches = SelectedProfile is null ? new Dictionary<string, WatchState>() : Store.Watches(SelectedProfile.Id).ToDictionary(x => x.ItemId);
        _favoriteIds = [.. watches.Values.Where(x => x.Favorite).Select(x => x.ItemId)];
        Changed(nameof(FavoriteGlyph));
        foreach (var row in _allChannels)
            row.IsFavorite = _favoriteIds.Contains(row.Item.Id);
        FilterChannels();
        IEnumerable<MediaItem> query = _catalog;
        query = _filter switch
        {
            "TV ao vivo" => query.Where(x => x.Kind == ContentKind.Live),
            "Filmes" => query.Where(x => x.Kind == ContentKind.Movie),
            "Séries" => SeriesCatalogItems(),
            "Favoritos" => query.Where(x => watches.GetValueOrDefault(x.Id)?.Favorite ?? false),
            "Recentes" => query.Where(x => (watches.GetValueOrDefault(x.Id)?.LastPlayed ?? DateTimeOffset.MinValue) > DateTimeOffset.MinValue).OrderByDescending(x => watches[x.Id].LastPlayed),
            "Continuar" => query.Where(x => x.Kind != ContentKind.Live && watches.TryGetValue(x.Id, out var w) && w.PositionMs > 5000 && (w.DurationMs == 0 || w.PositionMs < w.DurationMs - 15000)).OrderByDescending(x => watches[x.Id].LastPlayed),
            _ => query
        };
        // Search matches the name or the group, case-insensitively.
        if (!string.IsNullOrWhiteSpace(Search)) query = query.Where(x => x.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase) || x.Group.Contains(Search, StringComparison.CurrentCultureIgnoreCase));
        if (SelectedCategory != "Todas as categorias") query = query.Where(x => x.Group == SelectedCategory);
        if (IsMoviesPage)
            query = MovieSort switch
            {
                "Título: A–Z" => query.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase),
                "Título: Z–A" => query.OrderByDescending(x => x.Name, StringComparer.CurrentCultureIgnoreCase),
                _ => query
            };
        // On the series page PosterSort returns the series sort.
        if (IsSeriesPage)
            query = PosterSort switch
            {
                "Título: A–Z" => query.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase),
                "Título: Z–A" => query.OrderByDescending(x => x.Name, StringComparer.CurrentCultureIgnoreCase),
                _ => query
            };
        // Filtering should not force the user back to the top after every selection.
        string? selectedId = SelectedItem?.Id;
        Items.Clear();
        foreach (var item in query)
        {
            var watch = watches.GetValueOrDefault(item.Id);
            // Items holds copies that carry the watch position and duration; the entries in
            // _catalog stay unchanged.
            Items.Add(item with { WatchedMs = watch?.PositionMs ?? 0, TotalMs = watch?.DurationMs ?? 0 });
        }

        UpdateCatalogRows(reset);
        SelectedItem = Items.FirstOrDefault(x => x.Id == selectedId);
        BuildHome(watches);
        Changed(nameof(IsHome));
        Changed(nameof(CatalogSummary));
        Changed(nameof(MovieCount));
    }

    /// <summary>
    /// Clears a featured pick that is no longer listed, then builds shelves of up to 16 items each
    /// and skips empty ones.
    /// </summary>
    private void BuildHome(IReadOnlyDictionary<string, WatchState> watches)
    {
        if (_featured is not null && !Items.Any(x => x.Id == _featured.Id))
            _featured = null;
        HomeShelves.Clear();
        void Add(string title, string section, IEnumerable<MediaItem> source)
        {
            MediaItem[] values = [.. source.Take(16)];
            if (values.Length > 0)
                HomeShelves.Add(new(title, values, section));
        }
        // Uses the same 5 s and 15 s thresholds as Continuar, read from the progress on the copies
        // in Items.
        Add("Continuar assistindo", "Continuar", Items.Where(x => x.WatchedMs > 5000 && x.Kind != ContentKind.Live && (x.TotalMs == 0 || x.WatchedMs < x.TotalMs - 15000)).OrderByDescending(x => watches.GetValueOrDefault(x.Id)?.LastPlayed));
        Add("TV ao Vivo", "TV ao vivo", Items.Where(x => x.Kind == ContentKind.Live));
        Add("Filmes", "Filmes", Items.Where(x => x.Kind == ContentKind.Movie));
        Add("Séries", "Séries", Items.Where(x => x.Kind == ContentKind.Series));
        Add("Favoritos", "Favoritos", Items.Where(x => _favoriteIds.Contains(x.Id)));
        FeaturedChannels.Clear();
        // The featured strip takes the first six live items.
        foreach (MediaItem item in Items.Where(x => x.Kind == ContentKind.Live).Take(6))
            FeaturedChannels.Add(item);
        Changed(nameof(FeaturedItem));
    }

    /// <summary>
    /// Splits Items into rows of _catalogColumns: 10 items at 4 columns give rows of 4, 4 and 2.
    /// </summary>
    private void UpdateCatalogRows(bool reset)
    {
        CatalogRows = [.. Items.Chunk(_catalogColumns).Select(items => new CatalogRow(items))];
        Changed(nameof(CatalogRows));
        Changed(nameof(FeaturedItem));
        Changed(nameof(HasCatalogItems));
        Changed(nameof(EmptyTitle));
        Changed(nameof(EmptyMessage));
        CommandManager.InvalidateRequerySuggested();
        if (reset)
        {
            CatalogScrollRevision++;
            Changed(nameof(CatalogScrollRevision));
        }
    }

    /// <summary>
    /// Keeps the count between 1 and 12 and skips unchanged values; the rows are rebuilt without
    /// scrolling.
    /// </summary>
    public void SetCatalogColumns(int count)
    {
        count = Math.Clamp(count, 1, 12);
        if (count == _catalogColumns)
            return;
        _catalogColumns = count;
        UpdateCatalogRows(reset: false);
    }

    public sealed record CatalogRow(IReadOnlyList<MediaItem> Titles);

    /// <summary>
    /// Looks the item up by id so the selection is the listed copy that carries progress; the
    /// result is null if the item is not listed.
    /// </summary>
    public void SelectHomeItem(MediaItem item) => SelectedItem = Items.FirstOrDefault(x => x.Id == item.Id);
    public Task PlaySelectedAsync() => PlayItemAsync(SelectedItem);

    /// <summary>
    /// Series are not played but expanded into their episode list; other items are played through
    /// the coordinator.
    /// </summary>
    private async Task PlayItemAsync(MediaItem? item)
    {
        if (SelectedProfile is not { } profile || item is null)
            return;
        if (item.Kind == ContentKind.Series)
        {
            Status = "Carregando episódios…";
            // Uses the catalogue token, so switching profile or starting a catalogue load cancels
            // the episode fetch.
            var episodes = await _provider.GetEpisodesAsync(profile, item, _loading.Token);
            if (SelectedProfile?.Id != profile.Id)
                return;
            // Replaces this series' episodes in the catalogue and caches the result for six hours.
            _catalog.RemoveAll(x => x.ParentId == item.Id);
            _catalog.AddRange(episodes);
            Store.Cache(profile.Id + ":catalog", _catalog, TimeSpan.FromHours(6));
            // Switches to the series section without calling Filter, so Items ends up holding only
            // these episodes rather than the filtered catalogue.
            _filter = "Séries";
            Changed(nameof(SectionTitle));
            Changed(nameof(IsHome));
            RebuildCategories();
            Items.Clear();
            foreach (var episode in episodes)
                Items.Add(episode);
            UpdateCatalogRows(reset: true);
            Changed(nameof(CatalogSummary));
            Status = "Escolha um episódio e pressione Enter.";
            return;
        }

        // Saves the position of the current item before switching; this is skipped while another
        // attempt holds the gate.
        SaveProgress(force: false);
        // Cancelling the old source stops an earlier attempt, whether it is still waiting for the
        // gate or running.
        _playback.Cancel();
        _playback.Dispose();
        _playback = new();
        CancellationToken ct = _playback.Token;
        // Throws if a newer attempt cancels this one while it waits.
        await _playGate.WaitAsync(ct);
        try
        {
            // Playback is marked active before the stream opens so the player area shows, while
            // _playing stays null so progress saves and reconnects ignore the attempt.
            _liveSession = item.Kind == ContentKind.Live;
            Changed(nameof(IsLiveSession));
            IsBrowsingPlayback = false;
            _playing = null;
            _playingProfile = null;
            IsPlaybackActive = true;
            // Yields at Loaded priority so the layout is updated before the stream opens.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            ct.ThrowIfCancellationRequested();
            var watch = Store.Watches(profile.Id).FirstOrDefault(x => x.ItemId == item.Id);
            // Resume rule: live, no duration, or a position within 15 s of the end starts at 0. At
            // 1,200,000 of 3,600,000 ms playback resumes at 1,200,000; at 3,590,000 it starts
            // over.
            long start = item.Kind == ContentKind.Live || watch is not { DurationMs: > 0 } || watch.PositionMs >= watch.DurationMs - 15000 ? 0 : watch.PositionMs;
            Status = "Testando formato e abrindo reprodução…";
            // With the automatic setting, the format cached by TestFormatsAsync for this profile
            // is used when present.
            StreamFormat format = Settings.Format == StreamFormat.Automatic
                ? Store.Cached<PlayerSettings>(profile.Id + ":best-format", false)?.Format ?? StreamFormat.Automatic
                : Settings.Format;
            var playing = await _coordinator.PlayAsync(_provider.GetPlaybackCandidates(profile, item, format), start, Settings, ct);
            ct.ThrowIfCancellationRequested();
            // A null result means no candidate started playing.
            if (playing is null)
            {
                Status = "Não foi possível reproduzir após os formatos e tentativas configurados.";
                _playing = null;
                _playingProfile = null;
                IsPlaybackActive = false;
                return;
            }
            _playing = item;
            _playingProfile = profile.Id;
            Changed(nameof(CanSeek));
            SeekPercent = CanSeek ? Player.PositionMs * 100.0 / Player.DurationMs : 0;
            foreach (var row in _allChannels)
                row.IsCurrent = row.Item.Id == CurrentChannelId;
            _channelGuide = [];
            UpdateEpg();
            if (_autoGuide)
                _ = LoadChannelGuideAsync();
            SelectionChanged();
            // The format label comes from the extension of the URL path that started.
            Status = "Reproduzindo: " + item.Name + " · " + (playing.AbsolutePath.EndsWith(".m3u8") ? "HLS" : playing.AbsolutePath.EndsWith(".ts") ? "MPEG-TS" : "original");
            _log.Write("playback.started");
            // Forced because this call still holds the gate, which would otherwise suppress the
            // save.
            SaveProgress(force: true);
        }
        catch
        {
            // Clears the state only if this attempt is still the latest one, so a superseded
            // attempt does not stop the stream of the one that replaced it; the exception is then
            // rethrown.
            if (!_disposed && _playback.Token == ct) { Player.Stop(); _playing = null; _playingProfile = null; IsPlaybackActive = false; SelectionChanged(); }
            throw;
        }
        finally
        {
            // The gate is released on every path, including cancellation.
            _playGate.Release();
        }
    }

    /// <summary>
    /// Only for live items of Xtream profiles: each candidate URL is tried in turn and timed until
    /// it starts, index 0 counts as MPEG-TS and any other as HLS, and the fastest is cached as the
    /// preferred format for one day.
    /// </summary>
    private async Task TestFormatsAsync()
    {
        if (SelectedProfile is not { } profile || (_playing ?? SelectedItem) is not { } item || profile.Kind != SourceKind.Xtream || item.Kind != ContentKind.Live)
        {
            Status = "Selecione um canal TV Xtream para comparar MPEG-TS e HLS.";
            return;
        }
        Stop();
        // Stop already cancelled the old source, so here it is only disposed.
        _playback.Dispose();
        _playback = new();
        CancellationToken ct = _playback.Token;
        await _playGate.WaitAsync(ct);
        try
        {
            IsPlaybackActive = true;
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            ct.ThrowIfCancellationRequested();
            var urls = _provider.GetPlaybackCandidates(profile, item, StreamFormat.Automatic);
            List<(int Index, long Ms)> timings = [];
            for (int i = 0; i < urls.Count; i++)
            {
                Status = "Testando " + (i == 0 ? "MPEG-TS" : "HLS") + "…";
                var clock = Stopwatch.StartNew();
                if (await Player.TryPlayAsync(urls[i], 0, Settings.CacheMs, ct))
                    timings.Add((i, clock.ElapsedMilliseconds));
                Player.Stop();
            }
            if (timings.Count == 0)
            {
                Status = "Nenhum formato iniciou reprodução durante o teste.";
                return;
            }
            // The shortest start time wins; with TS at 800 ms and HLS at 1200 ms, MPEG-TS is
            // stored.
            var best = timings.OrderBy(x => x.Ms).First();
            StreamFormat preferred = best.Index == 0 ? StreamFormat.MpegTs : StreamFormat.Hls;
            Store.Cache(profile.Id + ":best-format", Settings with { Format = preferred }, TimeSpan.FromDays(1));
            Status = $"Teste concluído. Preferência automática por 24 h: {(best.Index == 0 ? "MPEG-TS" : "HLS")} ({best.Ms} ms). " + string.Join(" · ", timings.Select(x => $"{(x.Index == 0 ? "TS" : "HLS")}: {x.Ms} ms")) + ". Pressione Reproduzir.";
            _log.Write("formats.tested");
        }
        finally
        {
            // Playback is always marked inactive afterwards, since each candidate was stopped
            // right after its test.
            IsPlaybackActive = false;
            _playGate.Release();
        }
    }
    /// <summary>
    /// Skipped while another attempt holds the gate, when nothing is playing, or after the profile
    /// changed since playback started.
    /// </summary>
    private async Task ReconnectAsync()
    {
        if (_playGate.CurrentCount == 0 || _playing is null || SelectedProfile is null || SelectedProfile.Id != _playingProfile)
            return;
        var profile = SelectedProfile;
        var item = _playing;
        // Reuses the current playback token, so a play started by the user cancels the reconnect.
        CancellationToken ct = _playback.Token;
        // Saves first, with the gate still free, so the resume point below is the latest position.
        SaveProgress();
        await _playGate.WaitAsync(ct);
        try
        {
            Status = "Reconectando…";
            long start = Store.Watches(profile.Id).FirstOrDefault(x => x.ItemId == item.Id)?.PositionMs ?? 0;
            // Reconnects use the configured format, not the cached test result; live items restart
            // at 0.
            Uri? playing = await _coordinator.PlayAsync(_provider.GetPlaybackCandidates(profile, item, Settings.Format), item.Kind == ContentKind.Live ? 0 : start, Settings, ct);
            if (playing is null)
            {
                _playing = null;
                _playingProfile = null;
                IsPlaybackActive = false;
                SelectionChanged();
            }
            Status = playing is null ? "Reconexão esgotada. Pressione Reproduzir para tentar novamente." : "Reprodução reconectada.";
            _log.Write(playing is null ? "reconnect.failed" : "reconnect.success");
        }
        finally
        {
            _playGate.Release();
        }
    }

    public void ToggleFavorite() { if ((_playing ?? SelectedItem) is { } current) ToggleFavoriteFor(current); }
    /// <summary>
    /// The status message is chosen from the old flag; the following Refresh also resets the
    /// scroll.
    /// </summary>
    public void ToggleFavoriteFor(MediaItem item)
    {
        if (SelectedProfile is not { } profile)
            return;
        var current = Store.Watches(profile.Id).FirstOrDefault(x => x.ItemId == item.Id) ?? new(profile.Id, item.Id, false, 0, 0, DateTimeOffset.MinValue);
        Store.SaveWatch(current with { Favorite = !current.Favorite });
        Status = current.Favorite ? "Removido dos favoritos." : "Adicionado aos favoritos.";
        Refresh();
    }
    /// <summary>
    /// Unless forced, nothing is saved while a play, test or reconnect holds the gate.
    /// </summary>
    private void SaveProgress(bool force = false)
    {
        if (!force && _playGate.CurrentCount == 0)
            return;
        if (_playing is null || _playingProfile is null)
            return;
        var current = Store.Watches(_playingProfile).FirstOrDefault(x => x.ItemId == _playing.Id);
        // Live items are saved at position 0, so they never reach Continuar; LastPlayed feeds
        // Recentes, and the favorite flag is kept.
        Store.SaveWatch(new(_playingProfile, _playing.Id, current?.Favorite ?? false, _playing.Kind == ContentKind.Live ? 0 : Player.PositionMs, Player.DurationMs, DateTimeOffset.UtcNow));
    }
    public void Stop()
    {
        // Progress is saved while _playing is still set, before the state is cleared.
        SaveProgress();
        _playback.Cancel();
        Player.Stop();
        _playing = null;
        _playingProfile = null;
        IsPlaybackActive = false;
        IsBrowsingPlayback = false;
        Refresh(reset: false);
        SelectionChanged();
        Status = "Reprodução parada.";
    }

    /// <summary>
    /// Without a profile, empty details are returned instead of calling the provider.
    /// </summary>
    public Task<MediaDetails> GetDetailsAsync(MediaItem item, CancellationToken ct) =>
        SelectedProfile is { } profile ? _provider.GetDetailsAsync(profile, item, ct) : Task.FromResult(new MediaDetails("", "", "", "", "", "", ""));
    public Task<IReadOnlyList<MediaItem>> GetDetailEpisodesAsync(MediaItem item, CancellationToken ct) =>
        SelectedProfile is { } profile ? _provider.GetEpisodesAsync(profile, item, ct) : Task.FromResult<IReadOnlyList<MediaItem>>([]);
    /// <summary>
    /// An episode opened from details may be missing from the catalogue; it is added, cached, and
    /// shown as the only item before it is selected and played.
    /// </summary>
    public async Task PlayFromDetailsAsync(MediaItem item)
    {
        if (item.Kind == ContentKind.Episode)
        {
            if (!_catalog.Any(x => x.Id == item.Id))
                _catalog.Add(item);
            if (SelectedProfile is { } profile)
                Store.Cache(profile.Id + ":catalog", _catalog, TimeSpan.FromHours(6));
            Items.Clear();
            Items.Add(item);
            UpdateCatalogRows(reset: true);
        }
        SelectedItem = item;
        await PlaySelectedAsync();
    }

    /// <summary>
    /// Builds up to three rows for the live item playing or selected, merging the full guide, the
    /// per-channel guide and the external snapshot, then updates Now.
    /// </summary>
    private void UpdateEpg()
    {
        LivePrograms = [];
        MediaItem? item = _playing ?? SelectedItem;
        if (item is null)
        {
            Now = _epgMessage;
            NotifyLiveGuide();
            return;
        }
        if (item.Kind != ContentKind.Live)
        {
            Now = "Programação disponível para canais de TV ao vivo.";
            NotifyLiveGuide();
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Starts from the full guide entries that match the channel.
        IReadOnlyList<EpgEntry> entries = EpgMatcher.Upcoming(_epg, item, now);
        // When the full guide has nothing on air but the per-channel guide does, the next three
        // per-channel entries are used instead.
        if (!entries.Any(x => x.Start <= now && x.End > now) && _channelGuide.Any(x => x.Start <= now && x.End > now))
            entries = [.. _channelGuide.Where(x => x.End > now).OrderBy(x => x.Start).Take(3)];
        var externalEntries = _external?.Entries
            .Where(x => x.ChannelId == item.Id && x.End > now)
            .OrderBy(x => x.Start)
            .ToArray() ?? [];
        // A channel mapped in the options uses the external entries alone when it has any.
        if (GuidePreferences.Enabled &&
            GuidePreferences.Mappings?.ContainsKey(item.Id) == true &&
            externalEntries.Length > 0)
            entries = [.. externalEntries.Take(3)];
        else if (GuidePreferences.Enabled)
            entries = [.. entries.Concat(externalEntries.Where(x => !entries.Any(p => p.Start < x.End && p.End > x.Start))).OrderBy(x => x.Start).Take(3)];
        // As a last resort, the next three per-channel entries are used.
        if (entries.Count == 0)
            entries = [.. _channelGuide.Where(x => x.End > now).OrderBy(x => x.Start).Take(3)];
        ProgramRow[] programs = [.. entries.Select(x =>
        {
            // Progress for 20:00–21:00 at 20:15 is 900/3600·100 = 25; Max(1, …) avoids dividing by
            // zero for zero-length entries.
            return new ProgramRow(x.Title, $"{x.Start.ToLocalTime():HH:mm} – {x.End.ToLocalTime():HH:mm}", x.Start <= now && x.End > now, Math.Clamp((now - x.Start).TotalSeconds / Math.Max(1, (x.End - x.Start).TotalSeconds) * 100, 0, 100));
        })];
        LivePrograms = programs;
        NotifyLiveGuide();
        // Without entries, Now distinguishes a loaded guide with no match for this channel from
        // the stored message.
        Now = entries.Count == 0 ? _epg.Count > 0 ? "Guia carregado, mas sem programação atual vinculada a este canal." : _epgMessage : string.Join("\n", entries.Select(x => $"{(x.Start <= now ? "Agora" : "A seguir")} · {x.Start.ToLocalTime():HH:mm}–{x.End.ToLocalTime():HH:mm}  {x.Title}"));
    }

    private void NotifyLiveGuide()
    {
        Changed(nameof(LivePrograms));
        Changed(nameof(CurrentProgram));
        Changed(nameof(CurrentProgramTime));
        Changed(nameof(NextProgram));
        Changed(nameof(NextProgramTime));
        Changed(nameof(HasLivePrograms));
    }

    /// <summary>
    /// Refreshes the provider guide and then, when enabled, the external guide, discarding the
    /// results if the profile changed; it ends with a per-channel fetch.
    /// </summary>
    private async Task RefreshGuideAsync(bool force = false)
    {
        if (SelectedProfile is not { } profile || _disposed)
            return;
        _guide.Cancel();
        _guide.Dispose();
        _guide = new();
        CancellationToken ct = _guide.Token;
        // The loading message is shown straight away through UpdateEpg.
        _epgMessage = "Carregando programação…";
        UpdateEpg();
        try
        {
            IReadOnlyList<EpgEntry> entries = await _provider.GetEpgAsync(profile, ct, force);
            ct.ThrowIfCancellationRequested();
            if (SelectedProfile?.Id != profile.Id)
                return;
            _epg = entries;
            _epgMessage = entries.Count == 0 ? "A fonte não retornou XMLTV. Use Atualizar EPG ou informe a URL XMLTV em Editar acesso." : $"Guia carregado: {entries.Count} programas. Selecione um canal.";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception error)
        {
            // Failures after disposal, cancellation or a profile switch are ignored.
            if (_disposed || ct.IsCancellationRequested || SelectedProfile?.Id != profile.Id) return;
            _log.Write("epg.failure", error);
            _epgMessage = "Não foi possível carregar XMLTV. Confira a URL EPG em Editar acesso ou tente Atualizar EPG.";
        }
        // The external guide is refreshed even when the provider guide failed.
        var options = _guidePreferences;
        if (options.Enabled)
        {
            try
            {
                // The catalogue is copied to an array before the background call, so changes made
                // to _catalog on the UI thread do not reach it.
                MediaItem[] catalogue = _catalog.ToArray();
                var snapshot = await Task.Run(() => _externalGuide.RefreshAsync(profile.Id, catalogue, options, force, ct), ct);
                ct.ThrowIfCancellationRequested();
                if (SelectedProfile?.Id != profile.Id) return;
                _external = snapshot;
                _epgMessage = $"EPG complementar: {snapshot.Entries.Count} programas · {snapshot.FailedSources} fontes indisponíveis.";
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                _log.Write("epg.external.refresh.failure", error);
            }
        }
        UpdateEpg();
        // The per-channel fetch is forced exactly when this refresh was.
        await LoadChannelGuideAsync(force);
    }

    /// <summary>
    /// Fetches the provider's per-channel guide for the live item playing or selected, unless the
    /// full guide already covers it; only Xtream profiles are queried.
    /// </summary>
    private async Task LoadChannelGuideAsync(bool force = false)
    {
        if (_disposed || SelectedProfile is not { } profile || (_playing ?? SelectedItem) is not { Kind: ContentKind.Live } item)
            return;
        if (!force && EpgMatcher.Upcoming(_epg, item, DateTimeOffset.UtcNow).Count > 0)
            return;
        if (profile.Kind != SourceKind.Xtream)
            return;
        _channelRequest.Cancel();
        _channelRequest.Dispose();
        _channelRequest = new();
        CancellationToken ct = _channelRequest.Token;
        try
        {
            var entries = await _provider.GetChannelEpgAsync(profile, item, ct, force);
            ct.ThrowIfCancellationRequested();
            // The result is dropped if the profile or the item changed during the request.
            if (SelectedProfile?.Id != profile.Id || (_playing ?? SelectedItem)?.Id != item.Id)
                return;
            _channelGuide = entries;
            if (entries.Count == 0 && _epg.Count == 0)
                _epgMessage = "O provedor não retornou programação para este canal. Informe XMLTV em Editar acesso, se disponível.";
            UpdateEpg();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!_disposed && !ct.IsCancellationRequested) { _log.Write("epg.channel.failure", error); UpdateEpg(); } }
    }

    /// <summary>
    /// Replaces any profile with the same id, appends it at the end, and selects it when asked or
    /// when it was already the active one.
    /// </summary>
    public void SaveProfile(AccessProfile p, bool activate = true)
    {
        bool wasSelected = SelectedProfile?.Id == p.Id;
        Store.SaveProfile(p);
        var existing = Profiles.FirstOrDefault(x => x.Id == p.Id);
        if (existing is not null)
            Profiles.Remove(existing);
        Profiles.Add(p);
        if (activate || wasSelected) SelectedProfile = p;
    }

    /// <summary>
    /// Stops playback, deletes the active profile and selects the first remaining one, or none.
    /// </summary>
    public void DeleteProfile()
    {
        if (SelectedProfile is not { } profile)
            return;
        Stop();
        Store.DeleteProfile(profile.Id);
        Profiles.Remove(profile);
        SelectedProfile = Profiles.FirstOrDefault();
    }

    /// <summary>
    /// Removing the active profile goes through DeleteProfile so playback and the selection are
    /// reset; any other profile is only deleted and removed from the list.
    /// </summary>
    public void RemoveAccess(AccessProfile profile)
    {
        if (SelectedProfile?.Id == profile.Id)
        {
            DeleteProfile();
            return;
        }
        Store.DeleteProfile(profile.Id);
        var existing = Profiles.FirstOrDefault(x => x.Id == profile.Id);
        if (existing is not null) Profiles.Remove(existing);
    }

    /// <summary>
    /// The Volume setter pushes the new volume to the player before the settings are saved.
    /// </summary>
    public void Configure(PlayerSettings settings)
    {
        Settings = settings;
        Volume = settings.Volume;
        Store.SaveSettings(settings);
    }

    /// <summary>
    /// Collects environment details, profile and item counts, playback settings and the last 30
    /// lines of the diagnostic log, or a placeholder when the log file is absent.
    /// </summary>
    public string Diagnostic()
    {
        string log = File.Exists(Path.Combine(Store.Folder, "logs", "diagnostic.log")) ? string.Join("\n", File.ReadLines(Path.Combine(Store.Folder, "logs", "diagnostic.log")).TakeLast(30)) : "Sem eventos.";
        return $"Área41 Connecta 4.0.0\nWindows {Environment.OSVersion.Version}\n.NET {Environment.Version}\nLibVLC {Player.Version}\nPerfis: {Profiles.Count}\nItens carregados: {_catalog.Count}\nFormato: {Settings.Format}\nCache de reprodução: {Settings.CacheMs} ms\nÚltimos eventos (sem URLs ou credenciais):\n{log}";
    }

    private bool _disposed;
    /// <summary>
    /// Runs only once: the timer stops before anything is released so no tick touches disposed
    /// objects, Stop saves progress, and the current volume is written into the saved settings.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        Stop();
        Store.SaveSettings(Settings with { Volume = Volume });
        _guide.Cancel();
        _channelRequest.Cancel();
        _guide.Dispose();
        _channelRequest.Dispose();
        _loading.Cancel();
        _loading.Dispose();
        // Stop already cancelled the playback source, so it is only disposed here.
        _playback.Dispose();
        Player.Dispose();
        _http.Dispose();
        _log.Write("app.stop");
    }

    private bool HasCurrentItem() => SelectedItem is not null || _playing is not null;

    private Task RefreshGuideNowAsync() => RefreshGuideAsync(force: true);

    private void OnTimerTick(object? sender, EventArgs e)
    {
        Changed(nameof(Clock));
        // Progress is saved on ticks that fall on a Unix second divisible by five, so roughly
        // every five seconds.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 5 == 0)
            SaveProgress();
        Changed(nameof(CanSeek));
        if (!IsSeeking)
            SeekPercent = CanSeek ? Math.Clamp(Player.PositionMs * 100.0 / Player.DurationMs, 0, 100) : 0;
        // Live items show a live label instead of position and duration.
        Timeline = _playing?.Kind == ContentKind.Live ? "AO VIVO" : $"{TimeSpan.FromMilliseconds(Player.PositionMs):hh\\:mm\\:ss} / {TimeSpan.FromMilliseconds(Player.DurationMs):hh\\:mm\\:ss}";
        UpdateEpg();
        // The full guide refreshes every three hours and catalogue checks run once a minute; both
        // are due on the first tick.
        if (_autoGuide && DateTimeOffset.UtcNow >= _nextGuideUpdate)
        {
            _nextGuideUpdate = DateTimeOffset.UtcNow.AddHours(3);
            _ = RefreshGuideAsync();
        }
        if (_autoGuide && DateTimeOffset.UtcNow >= _nextCatalogCheck)
        {
            _nextCatalogCheck = DateTimeOffset.UtcNow.AddMinutes(1);
            _ = CheckDailyCatalogAsync();
        }
    }

    /// <summary>
    /// A fault triggers a reconnect only while an item is playing and the view model is not
    /// disposed.
    /// </summary>
    private void OnPlaybackError()
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (!_disposed && _playing is not null)
                new AsyncCommand(ReconnectAsync, Error).Execute(null);
        });
    }

    private void OnPlaybackEnded()
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // An end raised while a play, test or reconnect holds the gate is ignored.
            if (_disposed || _playGate.CurrentCount == 0)
                return;
            // A live stream that ends is reconnected; a title that ends has its progress saved and
            // its session closed.
            if (_playing?.Kind == ContentKind.Live)
            {
                new AsyncCommand(ReconnectAsync, Error).Execute(null);
                return;
            }
            SaveProgress();
            _playing = null;
            _playingProfile = null;
            IsPlaybackActive = false;
            SelectionChanged();
            Status = "Reprodução concluída.";
        });
    }
}
