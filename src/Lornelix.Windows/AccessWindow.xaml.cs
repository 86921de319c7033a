/*
 * Lists the access profiles held by the shared view model and lets the user inspect, add, edit,
 * remove, test or pick one for the player. RefreshSelection rebuilds every button state and detail
 * text from the list selection and the _busy flag, so each action ends by calling it. A connection
 * test sets _busy and runs on a token linked to the window's lifetime. Until the test ends, the
 * test button works as a cancel button, and closing the window cancels both tokens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lornelix.Core;
using System.Linq;

namespace Lornelix.Windows;

public partial class AccessWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Cancelled when the window closes; every test token is linked to it, so closing the window
    /// aborts a running test.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Non-null only while a test runs; TestSelectedAsync disposes and clears it in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _test;
    /// <summary>
    /// True during a test: every other action returns early, and a second test request cancels the
    /// running one instead of starting another.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// When set, its answer replaces the message box; when null, the ?? in RemoveClick falls back
    /// to asking the user.
    /// </summary>
    internal Func<AccessProfile, bool>? RemovalConfirmation { get; set; }

    /// <summary>
    /// Returns the notice text to show; TestSelectedAsync maps any exception it throws to a fixed
    /// message.
    /// </summary>
    internal Func<AccessProfile, CancellationToken, Task<string?>> ConnectionTester { get; set; }
        = AccessConnection.TestAsync;

    public AccessWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        AccessList.SelectedItem = vm.SelectedProfile;
        // Called explicitly so the panel is filled even when setting SelectedItem above raises no
        // selection change, as when the selection stays null.
        RefreshSelection();
        SourceInitialized += (_, _) => DesktopChrome.Apply(this);
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            _test?.Cancel();
        };
    }

    private void RefreshSelection()
    {
        var profile = AccessList.SelectedItem as AccessProfile;
        // The profile buttons need a selection; every control, including the list, is locked while
        // a test runs.
        TestButton.IsEnabled = RemoveButton.IsEnabled = EditButton.IsEnabled = UseButton.IsEnabled = profile is not null && !_busy;
        AddButton.IsEnabled = !_busy;
        AccessList.IsEnabled = !_busy;
        AccessCount.Text = $"{_vm.Profiles.Count} acesso{(_vm.Profiles.Count == 1 ? "" : "s")}";
        NoAccesses.Visibility = _vm.Profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectedName.Text = profile?.Name ?? "Selecione um acesso";
        SelectedSource.Text = profile is null ? "Xtream/DNS ou lista M3U/M3U8"
            : AccessConnection.SourceLabel(profile);
        // Compared by Id rather than by reference, so an equal profile instance is still shown as
        // in use.
        SelectedStatus.Text = profile is null ? ""
            : profile.Id == _vm.SelectedProfile?.Id ? "Em uso no player"
            : "Pronto para selecionar";
        if (profile is null)
        {
            SelectedCatalog.Text = "Nenhum acesso selecionado";
        }
        else
        {
            // A null result means no catalog is stored under this profile's key.
            var cached = _vm.Store.Cached<List<MediaItem>>(profile.Id + ":catalog", bypass: true);
            SelectedCatalog.Text = cached is null
                ? "Ainda não atualizado"
                : $"{cached.Count(x => x.Kind == ContentKind.Live)} canais · " +
                  $"{cached.Count(x => x.Kind == ContentKind.Movie)} filmes · " +
                  $"{cached.Count(x => x.Kind == ContentKind.Series)} séries";
        }
    }

    private void AccessSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        // Clears the previous test or save message so it is not read as belonging to the new
        // selection.
        TestNotice.Text = "";
        RefreshSelection();
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void UseClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (AccessList.SelectedItem is AccessProfile profile)
        {
            _vm.SelectedProfile = profile;
            Close();
        }
    }

    private void Edit(AccessProfile? profile)
    {
        if (_busy) return;
        var window = new ProfileWindow(profile) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _vm.SaveProfile(window.Result!, activate: false);
            AccessList.SelectedItem = window.Result;
            TestNotice.Text = "Acesso salvo.";
            RefreshSelection();
        }
    }

    private void AddClick(object sender, RoutedEventArgs e) => Edit(null);

    private void EditClick(object sender, RoutedEventArgs e)
    {
        if (AccessList.SelectedItem is AccessProfile selected) Edit(selected);
    }

    private void RemoveClick(object sender, RoutedEventArgs e)
    {
        if (_busy || AccessList.SelectedItem is not AccessProfile selected) return;
        // Only an explicit Yes confirms; the message box defaults to No.
        var confirmed = RemovalConfirmation?.Invoke(selected)
            ?? MessageBox.Show(this, "Remover este acesso e seu histórico local?", "Remover acesso",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        if (!confirmed) return;
        _vm.RemoveAccess(selected);
        AccessList.SelectedItem = _vm.SelectedProfile;
        TestNotice.Text = "Acesso removido.";
        RefreshSelection();
    }

    private async void TestClick(object sender, RoutedEventArgs e)
        => await TestSelectedAsync();

    internal async Task TestSelectedAsync()
    {
        if (_busy)
        {
            _test?.Cancel();
            return;
        }
        if (AccessList.SelectedItem is not AccessProfile profile) return;
        _busy = true;
        _test = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        RefreshSelection();
        // RefreshSelection has just disabled every control because _busy is set; the test button
        // is re-enabled so it can cancel.
        TestButton.IsEnabled = true;
        TestButton.Content = "Cancelar teste";
        TestNotice.Text = "Verificando a fonte…";
        try
        {
            // A cancellation counts as a user cancel only when this test's token was signalled;
            // any other OperationCanceledException falls through to the generic message below.
            TestNotice.Text = await ConnectionTester(profile, _test.Token);
        }
        catch (OperationCanceledException) when (_test!.IsCancellationRequested)
        {
            TestNotice.Text = "Teste cancelado.";
        }
        catch (UnauthorizedAccessException)
        {
            TestNotice.Text = "A fonte recusou o acesso. Confira usuário e senha.";
        }
        catch (Exception)
        {
            TestNotice.Text = "Não foi possível conectar. Confira a fonte e sua conexão.";
        }
        finally
        {
            // Runs for every outcome, including a cancel caused by closing the window, so the busy
            // state and the button label are always restored.
            _test!.Dispose();
            _test = null;
            _busy = false;
            TestButton.Content = "Testar conexão";
            RefreshSelection();
        }
    }

    private void OnAccessKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
}
