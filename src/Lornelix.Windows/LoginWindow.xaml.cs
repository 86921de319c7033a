/*
 * Lists locally stored access profiles, opens a modal editor to add or change them, and on entry
 * makes sure the selected profile has a catalog, downloading it when none is cached. The
 * constructor builds the storage, fits the window to the screen and wires the events. Reload
 * refreshes the selector, guide, mosaic and notice from storage. TryEnterAsync and Edit share the
 * _busy flag so neither runs while a connection is in progress. Closing the window cancels the
 * shared token, which aborts any download still running.
 */
using System.IO;
using System.Windows;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

public partial class LoginWindow : Window
{
    private readonly Storage _store;
    /// <summary>
    /// Created once per window and cancelled only on Closed, so it is never reset for a new
    /// attempt.
    /// </summary>
    private readonly CancellationTokenSource _loading = new();
    private bool _busy;

    public LoginWindow(string? dataFolder = null)
    {
        // Without an explicit folder, data goes to a subfolder of the user's local application
        // data.
        string folder = dataFolder
                     ?? Path.Combine(Environment.GetFolderPath(
                         Environment.SpecialFolder.LocalApplicationData), "GaldaDex");
        _store = new Storage(folder, new DpapiProtector());
        InitializeComponent();
        // Ajuste à tela de trabalho: mantém o padrão nas janelas maiores e
        // torna a entrada utilizável em resoluções próximas de 1366 × 768.
        Width               = Math.Min(Width,  Math.Max(MinWidth,  SystemParameters.WorkArea.Width  - 32));
        // The 32 px margin keeps the window inside the work area. For a 1366 px wide work area the
        // width is capped at 1334, but never below MinWidth.
        Height              = Math.Min(Height, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 32));
        string logo = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        // OnLoad reads the whole file during EndInit, so the file is not kept open.
        // DecodePixelWidth decodes the logo at 480 px wide instead of full size.
        if (File.Exists(logo)) { var image = new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit(); image.UriSource = new Uri(logo); image.DecodePixelWidth = 480; image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.EndInit(); LoginLogo.Source = image; }
        
        // Waits for SourceInitialized because the native window handle exists only from then on.
        SourceInitialized += (_, _) => DesktopChrome.Apply(this);
        // Restores the last active profile. Reload falls back to the first profile when this id is
        // null or no longer exists.
        Reload(_store.Cached<string>("app:active-profile", bypass: true));
        ReduceMotion.IsChecked = _store.Preference<bool>("ui:reduce-motion");
        AccessSelector.SelectionChanged += (_, _) => Mosaic.LoadCached(_store, AccessSelector.SelectedItem as AccessProfile);
        SizeChanged += (_, _) =>
        {
            // Em menos de 1000 px a vitrine é substituída pelo formulário.
            PresentationColumn.Width = new GridLength(ActualWidth < 1000 ? 0 : 1, ActualWidth < 1000 ? GridUnitType.Pixel : GridUnitType.Star);
            Presentation.Visibility = ActualWidth < 1000 ? Visibility.Collapsed : Visibility.Visible;
            FormColumn.Width = ActualWidth < 1000 ? new GridLength(1, GridUnitType.Star) : new GridLength(430);
        };
        Closed += (_, _) => _loading.Cancel();
    }

    private async void EnterClick(object sender, RoutedEventArgs e)
    {
        if (await TryEnterAsync())
        {
            // Setting DialogResult throws when the window was opened with Show rather than
            // ShowDialog, so the window is closed directly instead.
            try { DialogResult = true; }
            catch (InvalidOperationException) { Close(); }
        }
    }

    private void Edit(AccessProfile? profile, int kind = 0)
    {
        if (_busy) return;
        var editor = new ProfileWindow(profile) { Owner = this };
        // The kind preset applies only to new profiles: 0 from the Xtream button, 1 from the
        // playlist button.
        if (profile is null) editor.KindBox.SelectedIndex = kind;
        if (editor.ShowDialog() == true) { _store.SaveProfile(editor.Result); Reload(editor.Result.Id); }
    }
    private void EditClick(object sender, RoutedEventArgs e) { if (AccessSelector.SelectedItem is AccessProfile profile) Edit(profile); }
    private void AddXtreamClick(object sender, RoutedEventArgs e) => Edit(null, 0);
    private void AddPlaylistClick(object sender, RoutedEventArgs e) => Edit(null, 1);

    private void MotionChanged(object sender, RoutedEventArgs e)
    {
        // Guards against Checked events raised while InitializeComponent is still building the
        // tree, before Mosaic is assigned.
        if (Mosaic is null || _store is null) return;
        bool reduced = ReduceMotion.IsChecked == true;
        Mosaic.Reduce(reduced);
        _store.SavePreference("ui:reduce-motion", reduced);
    }

    private void Reload(string? id)
    {
        var profiles = _store.Profiles();
        FirstUseGuide.Visibility = profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AccessSelector.ItemsSource = profiles;
        AccessSelector.SelectedItem = profiles.FirstOrDefault(x => x.Id == id) ?? profiles.FirstOrDefault();
        Mosaic.LoadCached(_store, AccessSelector.SelectedItem as AccessProfile);
        EditAccessButton.IsEnabled = profiles.Count > 0;
        Notice.Text = profiles.Count == 0
            ? "Adicione servidor, usuário e senha Xtream, ou uma lista M3U/M3U8."
            : "Seu catálogo salvo está pronto para abrir.";
    }

    internal async Task<bool> TryEnterAsync()
    {
        // Drops repeated clicks while an attempt is already running.
        if (_busy) return false;
        if (AccessSelector.SelectedItem is not AccessProfile profile) { Notice.Text = "Adicione ou selecione um acesso para entrar."; return false; }
        _busy = true;
        // These controls are re-enabled in finally on every outcome. Edit is re-enabled only when
        // a profile is selected.
        AccessSelector.IsEnabled = EnterButton.IsEnabled = XtreamButton.IsEnabled = PlaylistButton.IsEnabled = EditAccessButton.IsEnabled = false;
        EnterButton.Content = "Conectando…";
        LoginProgress.Visibility = Visibility.Visible;
        // A timeout from HttpClient also surfaces as a cancellation, but the filter is false then,
        // so it reaches the generic catch and shows the connection message.
        try
        {
            // A non-empty cached catalog is enough to enter without touching the network.
            var catalog = _store.Cached<List<MediaItem>>($"{profile.Id}:catalog", bypass: true);
            bool sufficient = catalog is not null && catalog.Count > 0;
            if (!sufficient)
            {
                Notice.Text = "Conectando e carregando seu catálogo…";
                using var http = new HttpClient(new HttpClientHandler { AutomaticDecompression =
                    System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(30) };
                await new ContentService(http, _store, new SafeLog(Path.Combine(_store.Folder, "logs"))).GetCatalogAsync(profile, _loading.Token);
            }
            // Checked even on the cached path, so a window closed mid-attempt never records the
            // profile as active.
            _loading.Token.ThrowIfCancellationRequested();
            // 36500 days is about 100 years, so the active profile effectively never expires.
            _store.Cache("app:active-profile", profile.Id, TimeSpan.FromDays(36500));
            Notice.Text = "Acesso pronto.";
            return true;
        }
        catch (OperationCanceledException) when (_loading.IsCancellationRequested) { Notice.Text = "Entrada cancelada."; return false; }
        catch (UnauthorizedAccessException) { Notice.Text = "A fonte recusou o acesso. Confira servidor, usuário e senha em Editar acesso."; return false; }
        catch (Exception) { Notice.Text = "Não foi possível carregar o catálogo. Confira o acesso e a conexão e tente novamente."; return false; }
        finally { _busy = false; AccessSelector.IsEnabled = EnterButton.IsEnabled = XtreamButton.IsEnabled = PlaylistButton.IsEnabled = true; EditAccessButton.IsEnabled = AccessSelector.SelectedItem is AccessProfile; EnterButton.Content = "Entrar no catálogo"; LoginProgress.Visibility = Visibility.Hidden; }
    }
}
