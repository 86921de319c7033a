using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using Lornelix.Core;

namespace Lornelix.Windows;

/// <summary>
/// Verification fixture for the access windows. Fictional data only: the connection test is
/// replaced through AccessWindow's own hooks, so no provider or network request is made.
/// </summary>
internal static class AccessPreview
{
    /// <summary>
    /// With form set, the profile editor opens for the selected access; otherwise the access list
    /// opens.
    /// </summary>
    internal static void Show(string folder, bool form)
    {
        Directory.CreateDirectory(folder);
        var window = new MainWindow(HomePreview.Prepare(folder), false) { Title = "Área41 Connecta · Acessos (prévia fictícia)", Width = 1366, Height = 768 };
        Application.Current.MainWindow = window;
        window.Show();
        var vm = (MainViewModel)window.DataContext;
        Window dialog = form ? new ProfileWindow(vm.SelectedProfile) { Owner = window } : new AccessWindow(vm) { Owner = window };
        dialog.Show();
        // Set after both windows are shown, so the preview ends when its last window is closed.
        Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
    }

    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var window = new MainWindow(HomePreview.Prepare(folder), false);
        window.Show();
        var vm = (MainViewModel)window.DataContext;
        // This profile has no cached catalogue, so it is expected to show "Ainda não atualizado"
        // and only its file name as the source.
        var second = new AccessProfile("second", "Segunda lista", SourceKind.Playlist, Path.Combine(folder, "segunda.m3u"), "", "", null);
        vm.SaveProfile(second, activate: false);
        var results = new List<string>();
        var access = new AccessWindow(vm) { Owner = window };
        access.Show();
        // Gives the window time to load and lay out before its text is checked.
        await Task.Delay(100);
        if (access.AccessCount.Text != "2 acessos" || access.NoAccesses.Visibility == Visibility.Visible) throw new InvalidOperationException("Access count failed");
        // The expected values must match the data HomePreview.Prepare writes to this folder.
        if (access.SelectedName.Text != "Prévia Área41" || access.SelectedStatus.Text != "Em uso no player" || access.SelectedSource.Text != "Lista M3U · example.invalid"
            || access.SelectedCatalog.Text != "14 canais · 18 filmes · 12 séries") throw new InvalidOperationException("Selected access details failed");
        results.Add("PASS: count line, access in use, source label without credentials, saved catalogue counts.");

        access.ConnectionTester = (_, _) => Task.FromResult<string?>("Conexão confirmada: 14 canais · 18 filmes · 12 séries.");
        await access.TestSelectedAsync();
        if (access.TestNotice.Text != "Conexão confirmada: 14 canais · 18 filmes · 12 séries." || !access.TestButton.IsEnabled) throw new InvalidOperationException("Successful test failed");
        access.ConnectionTester = (_, _) => Task.FromException<string?>(new UnauthorizedAccessException());
        await access.TestSelectedAsync();
        if (!access.TestNotice.Text.Contains("recusou")) throw new InvalidOperationException("Refused test failed");
        // This tester never completes on its own, so only cancellation can end the test.
        access.ConnectionTester = async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return null; };
        // Not awaited, so the running state can be checked while the test is still in progress.
        var running = access.TestSelectedAsync();
        if (access.TestButton.Content as string != "Cancelar teste" || access.UseButton.IsEnabled) throw new InvalidOperationException("Running test state failed");
        // Clicking Test while busy cancels the running test instead of starting another.
        access.TestButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await running;
        if (access.TestNotice.Text != "Teste cancelado." || access.TestButton.Content as string != "Testar conexão") throw new InvalidOperationException("Cancelled test failed");
        results.Add("PASS: connection test succeeded, refused and cancelled through the tester hook.");

        access.AccessList.SelectedItem = vm.Profiles.First(x => x.Id == "second");
        if (access.SelectedStatus.Text != "Pronto para selecionar" || access.SelectedCatalog.Text != "Ainda não atualizado" || access.SelectedSource.Text != "Lista M3U · segunda.m3u")
            throw new InvalidOperationException("Second access details failed");
        access.UseButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Use closes the window, so it must no longer be visible.
        if (vm.SelectedProfile?.Id != "second" || access.IsVisible) throw new InvalidOperationException("Use access failed");
        results.Add("PASS: another access chosen and put in use.");

        // A new window is needed because the previous one closed when the access was put in use.
        var remove = new AccessWindow(vm) { Owner = window };
        remove.Show();
        await Task.Delay(100);
        // The hook stands in for the MessageBox, so no dialog blocks the check.
        remove.RemovalConfirmation = _ => false;
        remove.RemoveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (vm.Profiles.Count != 2) throw new InvalidOperationException("Declined removal removed the access");
        string? asked = null;
        remove.RemovalConfirmation = profile => { asked = profile.Id; return true; };
        remove.RemoveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Removal must also reach the store, and selection must fall back to the remaining
        // "home-design" access.
        if (asked != "second" || vm.Profiles.Count != 1 || vm.Store.Profiles().Any(x => x.Id == "second") || vm.SelectedProfile?.Id != "home-design"
            || remove.AccessCount.Text != "1 acesso" || remove.SelectedName.Text != "Prévia Área41") throw new InvalidOperationException("Remove access failed");
        remove.Close();
        results.Add("PASS: removal declined keeps the access; confirmed removal deletes it and returns to the remaining access. Fictional data only; no provider or network request.");
        // Results are written only when every check passes; any failure throws first.
        File.WriteAllLines(Path.Combine(folder, "access-layout.txt"), results);
        window.Close();
    }
}
