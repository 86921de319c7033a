/*
 * Shows one series as a dialog where the user picks an episode to play. The window builds a
 * SeriesPresentation as its DataContext, starts loading when shown, and disposes it on close,
 * which cancels any load still running. The presentation fetches details and episodes through the
 * view model, or uses the fixture data it was given. It merges stored watch progress into each
 * episode, picks a resume episode, and filters the rows by the selected season. A chosen episode
 * goes out through PlayItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Lornelix.Core;
using Lornelix.Infrastructure;


namespace Lornelix.Windows;

public partial class SeriesWindow : Window
{
    internal SeriesPresentation Presentation { get; }
    public MediaItem? PlayItem { get; private set; }
    /// <summary>
    /// Passing null for fixture and details makes the presentation fetch both through the view
    /// model.
    /// </summary>
    public SeriesWindow(MainViewModel vm, MediaItem series) : this(vm, series, null!, null!) { }
    internal SeriesWindow(
        MainViewModel vm,
        MediaItem series,
        IReadOnlyList<MediaItem> fixture,
        MediaDetails details)
    {
        InitializeComponent();
        Presentation = new(vm, series, fixture, details);
        DataContext = Presentation;
        SourceInitialized += (_, _) => DesktopChrome.Apply(this);
        // Closed disposes the presentation, cancelling its token, so a load still running when the
        // window closes stops without updating it.
        Loaded += async (_, _) => await Presentation.LoadAsync();
        Closed += (_, _) => Presentation.Dispose();

        SizeChanged += (_, _) =>
        {
            // The layout is keyed to height. For example, at 650 the hero is 210, the synopsis
            // collapses, and the title drops to 22 without wrapping.
            SeriesHero.Height = ActualHeight < 600
                ? 160
                : ActualHeight < 700
                    ? 210
                    : 270;

            SeriesSynopsis.Visibility = ActualHeight < 700
                ? Visibility.Collapsed
                : Visibility.Visible;

            SeriesTitle.FontSize = ActualHeight < 700
                ? 22
                : 30;

            SeriesTitle.TextWrapping = ActualHeight < 700
                ? TextWrapping.NoWrap
                : TextWrapping.Wrap;

            SeriesTitle.TextTrimming = TextTrimming.CharacterEllipsis;

            SeriesHeroText.Margin = new Thickness(
                ActualHeight < 700 ? 18 : 26);
        };
    }
    private void BackClick(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog but throws
    /// InvalidOperationException otherwise, so Close is the fallback. Either way PlayItem is set
    /// first for the caller to read.
    /// </summary>
    private void Choose(MediaItem? item)
    {
        if (item is null) return;
        PlayItem = item;
        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
    private void ResumeClick(object sender, RoutedEventArgs e) => Choose(Presentation.ResumeItem);
    private void EpisodePlayClick(object sender, RoutedEventArgs e)
    {
        // Episode play buttons carry their MediaItem in Tag.
        if (sender is Button b && b.Tag is MediaItem item)
            Choose(item);
    }
    private void FavoriteClick(object sender, RoutedEventArgs e)
        => Presentation.ToggleFavorite();
    private async void RetryClick(object sender, RoutedEventArgs e)
        => await Presentation.LoadAsync();
    private void OnSeriesKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        // Enter is handled here only when focus is inside the episode list and not on a Button, so
        // a focused button's own click is not doubled.
        if (e.Key == Key.Enter && EpisodeList.IsKeyboardFocusWithin &&
            Keyboard.FocusedElement is not Button)
        {
            if (EpisodeList.SelectedItem is SeriesPresentation.EpisodeRow row)
            {
                Choose(row.Item);
                e.Handled = true;
            }
        }
    }
}

sealed class SeriesPresentation : Observable, IDisposable
{
    public SeriesPresentation(
        MainViewModel vm,
        MediaItem series,
        IReadOnlyList<MediaItem>? fixture = null,
        MediaDetails? fixtureDetails = null)
    {
        _vm = vm;
        _fixture = fixture;
        _fixtureDetails = fixtureDetails;
        _loading = new();
        _all = Array.Empty<MediaItem>();
        Series = series;
        // With no selected profile, watches and favorites are looked up under an empty id.
        ProfileId = _vm.SelectedProfile?.Id ?? "";
        Synopsis = "Carregando informações…";
        Metadata = series.Group;
        Seasons = Array.Empty<string>();
        _season = "";
        Episodes = Array.Empty<EpisodeRow>();
        StateMessage = "Carregando episódios…";
    }
    private readonly MainViewModel _vm;
    private readonly IReadOnlyList<MediaItem>? _fixture;
    private readonly MediaDetails? _fixtureDetails;
    private CancellationTokenSource _loading;
    private bool _disposed;
    private IReadOnlyList<MediaItem> _all;
    private string _season;
    public MediaItem Series { get; }
    public ArtworkService Artwork => _vm.Artwork;
    public string ProfileId { get; }
    public string Synopsis { get; private set; }
    public string Metadata { get; private set; }
    public IReadOnlyList<string> Seasons { get; private set; }
    public string SelectedSeason
    {
        get => _season;
        set
        {
            // Set returns true only on an actual change, so assigning the same season does not
            // refilter.
            if (Set(ref _season, value)) Filter();
        }
    }
    public IReadOnlyList<EpisodeRow> Episodes { get; private set; }
    public bool IsEmpty => Episodes.Count == 0;
    public string EpisodeCount => $"{Episodes.Count} episódios";
    public string StateMessage { get; private set; }
    public MediaItem? ResumeItem { get; private set; }
    public bool CanPlay => ResumeItem is not null;
    public string ResumeLabel => ResumeItem?.HasProgress == true ? "Continuar assistindo" : "Assistir primeiro episódio";

    public string FavoriteLabel =>
        _vm.Store.Watches(ProfileId)
            .Any(x => x.ItemId == Series.Id && x.Favorite)
                ? "♥ Na minha lista"
                : "♡ Minha lista";
    public void ToggleFavorite()
    {
        _vm.ToggleFavoriteFor(Series);
        Changed(nameof(FavoriteLabel));
    }
    private void Filter()
    {
        // IsEmpty and EpisodeCount derive from Episodes, so all three are raised together.
        Episodes = _all.Where(x => x.Group == SelectedSeason).Select(x => new EpisodeRow(x)).ToArray();
        Changed(nameof(Episodes));
        Changed(nameof(IsEmpty));
        Changed(nameof(EpisodeCount));
    }
    public async Task LoadAsync()
    {
        if (_disposed) return;
        // Cancelling the previous load first keeps a retry from racing an earlier run. Each run
        // checks its own captured token, so stale results are dropped.
        _loading.Cancel();
        _loading.Dispose();
        _loading = new();
        var ct = _loading.Token;
        StateMessage = "Carregando episódios…"; Changed(nameof(StateMessage));
        try
        {
            var details = new MediaDetails("", "", "", "", "", "", "");
            // Any failure other than cancellation leaves the empty details in place, so the
            // synopsis falls back to Series.Summary and then to the fixed text.
            try { details = _fixtureDetails ?? await _vm.GetDetailsAsync(Series, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
            ct.ThrowIfCancellationRequested();
            Synopsis = string.IsNullOrWhiteSpace(details.Synopsis)
                ? string.IsNullOrWhiteSpace(Series.Summary) ? "Esta fonte não disponibilizou uma sinopse." : Series.Summary
                : details.Synopsis;
            // For example, Group "Drama", Year "2019" and an empty Genre give "Drama · 2019".
            // Distinct drops a genre equal to the group.
            Metadata = string.Join(" · ", new[] { Series.Group, details.Year, details.Genre }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
            Changed(nameof(Synopsis)); Changed(nameof(Metadata));

            var d = _fixture ?? await _vm.GetDetailEpisodesAsync(Series, ct);
            ct.ThrowIfCancellationRequested();
            var watches = _vm.Store.Watches(ProfileId).ToDictionary(x => x.ItemId);
            // Each episode is copied with the position and duration stored for its id. Episodes
            // never watched get 0 for both.
            _all = d.Select(x => x with { WatchedMs = watches.GetValueOrDefault(x.Id)?.PositionMs ?? 0, TotalMs = watches.GetValueOrDefault(x.Id)?.DurationMs ?? 0 }).ToArray();
            Seasons = _all.Select(x => x.Group).Distinct().ToArray(); Changed(nameof(Seasons));
            // Episodes at 95% or more count as finished. If A is at 40% played yesterday and B at
            // 98% today, A is chosen. With nothing in progress, the first episode is used.
            ResumeItem = _all.Where(x => x.HasProgress && x.ProgressPercent < 95).OrderByDescending(x => watches.GetValueOrDefault(x.Id)?.LastPlayed).FirstOrDefault() ?? _all.FirstOrDefault();
            Changed(nameof(ResumeItem)); Changed(nameof(CanPlay)); Changed(nameof(ResumeLabel));
            // The explicit Filter covers a retry that lands on the same season, where the setter
            // would not refilter.
            SelectedSeason = ResumeItem?.Group ?? Seasons.FirstOrDefault() ?? ""; Filter();
            // After a successful load this text remains as the state message, which applies when
            // the filtered list is empty.
            StateMessage = "Esta fonte não disponibilizou episódios para a série.";
            Changed(nameof(StateMessage));
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A failure after disposal or cancellation is ignored so a superseded or closed load
            // does not overwrite the display.
            if (_disposed || ct.IsCancellationRequested) return;
            StateMessage = "Não foi possível carregar a série. Tente novamente.";
            Synopsis = "Informações indisponíveis no momento.";
            Changed(nameof(StateMessage)); Changed(nameof(Synopsis));
        }
    }
    public void Dispose()
    {
        // The flag makes any later LoadAsync return at once.
        _disposed = true;
        _loading.Cancel();
        _loading.Dispose();
    }
    internal sealed record EpisodeRow(MediaItem Item)
    {
        /// <summary>
        /// For example, 42.6% shows "43% assistido", and 95% or more shows "Concluído".
        /// </summary>
        public string ProgressLabel => Item.HasProgress
            ? Item.ProgressPercent >= 95d
                ? "Concluído"
                : $"{Item.ProgressPercent:0}% assistido"
            : "Ainda não assistido";
    }
}
