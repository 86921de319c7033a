using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Lornelix.Core;

namespace Lornelix.Windows;

/// <summary>
/// Verification fixture for the series window: fictional episodes in two seasons through
/// SeriesWindow's fixture constructor. No provider or network request.
/// </summary>
internal static class SeriesPreview
{
    private static readonly MediaDetails Fixture = new("Uma família atravessa gerações entre o litoral e a cidade. Série fictícia criada exclusivamente para validar a interface.", "2025", "", "", "Drama", "", "");

    private static MediaItem[] Episodes(MediaItem series) =>
    [
        .. new[] { (1, 1, "Chegada"), (1, 2, "Maré alta"), (1, 3, "Farol"), (2, 1, "Retorno"), (2, 2, "Travessia") }
            .Select(x => new MediaItem($"{series.Id}:s{x.Item1}e{x.Item2}", $"Episódio {x.Item2} · {x.Item3}", ContentKind.Episode, "Temporada " + x.Item1,
                "https://example.invalid/episode.mp4", "", "mp4", series.Id, series.ArtworkUrl) { SeasonNumber = x.Item1, EpisodeNumber = x.Item2 })
    ];

    private static MediaItem Prepare(MainViewModel vm)
    {
        vm.Filter("Séries");
        var series = vm.Items.First(x => x.Kind == ContentKind.Series);
        vm.Store.SaveWatch(new WatchState("home-design", series.Id + ":s2e1", false, 600_000, 2_400_000, DateTimeOffset.UtcNow));
        return series;
    }

    internal static void Show(string folder, bool detail)
    {
        Directory.CreateDirectory(folder);
        var window = new MainWindow(HomePreview.Prepare(folder), false) { Title = "Área41 Connecta · Séries (prévia fictícia)", Width = 1920, Height = 1080, Left = 0, Top = 0 };
        Application.Current.MainWindow = window;
        window.Show();
        var vm = (MainViewModel)window.DataContext;
        var series = Prepare(vm);
        if (detail) new SeriesWindow(vm, series, Episodes(series), Fixture) { Owner = window }.Show();
        Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
    }

    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var window = new MainWindow(HomePreview.Prepare(folder), false);
        window.Show();
        var vm = (MainViewModel)window.DataContext;
        var series = Prepare(vm);
        var results = new List<string>();
        var first = new SeriesWindow(vm, series, Episodes(series), Fixture) { Owner = window };
        first.Show();
        await Task.Delay(150);
        first.UpdateLayout();
        var shown = first.Presentation;
        if (!shown.Seasons.SequenceEqual(["Temporada 1", "Temporada 2"]) || shown.SelectedSeason != "Temporada 2" || first.SeasonSelector.SelectedItem as string != "Temporada 2")
            throw new InvalidOperationException("Seasons or season of the part-watched episode failed");
        if (shown.EpisodeCount != "2 episódios" || shown.Episodes[0].ProgressLabel != "25% assistido" || shown.Episodes[1].ProgressLabel != "Ainda não assistido"
            || shown.ResumeLabel != "Continuar assistindo" || shown.Synopsis != Fixture.Synopsis) throw new InvalidOperationException("Episode count or progress labels failed");
        first.ResumeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (first.PlayItem?.Id != series.Id + ":s2e1" || first.IsVisible) throw new InvalidOperationException("Continue watching did not resume the part-watched episode");
        results.Add("PASS: two seasons listed, season of the part-watched episode chosen, 2 episodes, 25%/not watched labels, Continuar assistindo resumes S2E1.");

        var other = new SeriesWindow(vm, series, Episodes(series), Fixture) { Owner = window };
        other.Show();
        await Task.Delay(150);
        other.SeasonSelector.SelectedItem = "Temporada 1";
        if (other.Presentation.Episodes.Count != 3 || other.Presentation.Episodes.Any(x => x.Item.Group != "Temporada 1") || other.Presentation.EpisodeCount != "3 episódios")
            throw new InvalidOperationException("Season filter failed");
        bool favourite = vm.Store.Watches("home-design").Any(x => x.ItemId == series.Id && x.Favorite);
        other.SeriesFavoriteButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (vm.Store.Watches("home-design").Any(x => x.ItemId == series.Id && x.Favorite) == favourite || other.Presentation.FavoriteLabel != (favourite ? "♡ Minha lista" : "♥ Na minha lista"))
            throw new InvalidOperationException("Series favourite toggle failed");
        other.Close();
        results.Add("PASS: choosing another season filters the list; favourite toggles through the view model.");

        var empty = new SeriesWindow(vm, series, [], Fixture) { Owner = window };
        empty.Show();
        await Task.Delay(150);
        empty.UpdateLayout();
        var retry = ExperiencePreview.Widgets<Button>(empty).FirstOrDefault(x => x.Content as string == "Tentar novamente");
        if (!empty.Presentation.IsEmpty || empty.Presentation.CanPlay || empty.Presentation.StateMessage != "Esta fonte não disponibilizou episódios para a série." || retry?.IsVisible != true)
            throw new InvalidOperationException("Empty series state failed");
        retry.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Task.Delay(100);
        if (!empty.Presentation.IsEmpty) throw new InvalidOperationException("Empty series retry failed");
        empty.Close();
        results.Add("PASS: an empty series shows its message with retry. Fictional data only; no provider or network request.");
        File.WriteAllLines(Path.Combine(folder, "series-layout.txt"), results);
        window.Close();
    }
}
