/*
 * Builds in code a fixed-size dialog with two combo boxes listing the player's audio and subtitle
 * tracks, preselected with the ids libVLC reports as current. Each box lists TrackOption records,
 * showing Name and yielding Id as the selected value. Apply sends each enabled selection to the
 * player and closes only if every call succeeded. Otherwise the window stays open and the notice
 * text changes, because the track lists were read once when the window was built.
 */
using Lornelix.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Lornelix.Windows;

// Janela deliberadamente pequena: controles nativos, sem serviço remoto,
// sem persistência e sem telemetria. O valor -1 é o "desativado" do libVLC.
public sealed class TracksWindow : Window
{
    internal ComboBox AudioSelector { get; }
    internal ComboBox SubtitleSelector { get; }
    public TracksWindow(VlcPlayer player)
    {
        AudioSelector = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        SubtitleSelector = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        Title = "Áudio e legendas · Área41 Connecta"; Width = 450; Height = 340;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(18, 18, 24)); Foreground = Brushes.WhiteSmoke;
        var root = new StackPanel { Margin = new(24) }; Content = root;
        root.Children.Add(new TextBlock { Text = "Áudio e legendas", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 18) });
        root.Children.Add(new TextBlock { Text = "ÁUDIO" }); root.Children.Add(AudioSelector);
        root.Children.Add(new TextBlock { Text = "LEGENDAS", Margin = new(0, 14, 0, 0) }); root.Children.Add(SubtitleSelector);
        var notice = new TextBlock { Text = "As opções dependem da transmissão.", Foreground = Brushes.DarkGray, Margin = new(0, 10, 0, 10), TextWrapping = TextWrapping.Wrap };
        root.Children.Add(notice);
        AudioSelector.ItemsSource = player.AudioTracks;
        AudioSelector.SelectedValue = player.Native.AudioTrack;
        // Enabled only when at least one entry is a real track; a list holding just the -1
        // disabled entry leaves nothing to choose.
        AudioSelector.IsEnabled = player.AudioTracks.Any(t => t.Id >= 0);
        var subtitles = player.SubtitleTracks;
        // An empty subtitle list is swapped for one placeholder with Id -1 so the box shows a
        // message; the enabled check below reads the original empty list, so the box stays
        // disabled.
        SubtitleSelector.ItemsSource = subtitles.Count > 0 ? subtitles : new[] { new VlcPlayer.TrackOption(-1, "Nenhuma legenda disponível") };
        SubtitleSelector.SelectedValue = player.Native.Spu;
        SubtitleSelector.IsEnabled = subtitles.Any(t => t.Id >= 0);
        // FindResource searches up through this window's resources to the application's, and
        // throws if no PrimaryButton key is found.
        var apply = new Button { Content = "Aplicar", Style = (Style)FindResource("PrimaryButton") };
        apply.Click += (_, _) =>
        {
            bool ok = true;
            // The type pattern skips a box whose SelectedValue is null; &= evaluates both calls
            // even after one fails, and ok stays false once any of them returns false.
            if (AudioSelector.IsEnabled && AudioSelector.SelectedValue is int audio) ok &= player.SelectAudio(audio);
            if (SubtitleSelector.IsEnabled && SubtitleSelector.SelectedValue is int subtitle) ok &= player.SelectSubtitle(subtitle);
            if (ok) Close(); else notice.Text = "A transmissão mudou. Feche e abra as opções novamente.";
        };
        root.Children.Add(apply);
    }
}
