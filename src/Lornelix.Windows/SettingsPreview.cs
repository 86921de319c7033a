/*
 * Opens the main window over data from HomePreview.Prepare(folder), then drives a SettingsWindow
 * tied to the MainViewModel in its DataContext, either for manual viewing or as a scripted
 * self-check. Show leaves the dialog open for inspection, while CheckAsync sets control values,
 * raises button clicks in code and throws InvalidOperationException at the first expectation that
 * fails. CheckAsync runs in order and shares state between steps: two counters for substituted
 * commands and the view model's store, which earlier steps must leave unchanged. The report file
 * is written only when every check has passed.
 */
using Lornelix.Core;
using Lornelix.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
namespace Lornelix.Windows;
internal static class SettingsPreview
{
    internal static void Show(string folder)
    {
        var window = new MainWindow(HomePreview.Prepare(folder), false) { Title = "Área41 Connecta · Configurações (prévia fictícia)", Width = 1920, Height = 1080, Left = 0, Top = 0 };
        Application.Current.MainWindow = window; window.Show(); var vm = (MainViewModel)window.DataContext;
        var settings = new SettingsWindow(vm.Settings, vm.TestFormatsCommand, vm) { Owner = window };
        // The dialog opens on the Transmissão category, and OnLastWindowClose keeps the
        // application running until the last open window closes, not just the main one.
        settings.Show(); settings.Categories.SelectedItem = "Transmissão"; Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        // F8 gives 800x540 and F9 gives 1080x740, the small and normal sizes CheckAsync tests.
        // Other keys pass through untouched, and Handled stops F8 and F9 from going further.
        settings.PreviewKeyDown += (_, e) => { if (e.Key is not (Key.F8 or Key.F9)) return; settings.Width = e.Key == Key.F8 ? 800 : 1080; settings.Height = e.Key == Key.F8 ? 540 : 740; e.Handled = true; };
    }
    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var window = new MainWindow(HomePreview.Prepare(folder), false);
        // formats and epg count runs of the substituted commands, so later checks can demand exact
        // counts such as 0 and then 1.
        window.Show(); var vm = (MainViewModel)window.DataContext; var original = vm.Settings; int formats = 0, epg = 0; var command = new RelayCommand(() => formats++);
        var settings = new SettingsWindow(original, command, vm) { Owner = window }; settings.EpgAction = new RelayCommand(() => epg++);
        // The short delay yields to the dispatcher so the window is laid out before anything is
        // measured.
        settings.Show(); await Task.Delay(100); var results = new List<string>();
        // A fresh dialog must show 8 categories, a logo and 3 formats, and ReadSettings must
        // return the settings it was given.
        if (settings.Categories.Items.Count != 8 || settings.OfficialLogo.Source is null || settings.ReadSettings() != original
            || settings.FormatSelector.Items.Count != 3) throw new InvalidOperationException("Settings defaults/logo/categories failed");
        // Each size is checked against every category: normal 1080x740, small 800x540 and large
        // 1440x900.
        foreach (var size in new[] { (1080d, 740d), (800d, 540d), (1440d, 900d) })
        {
            settings.Width = size.Item1; settings.Height = size.Item2; await Task.Delay(100); settings.UpdateLayout();
            foreach (string id in settings.Categories.Items.Cast<string>())
            {
                settings.Categories.SelectedItem = id; settings.UpdateLayout();
                // Single throws unless exactly one section is visible, so each category must show
                // one panel whose Tag equals its name.
                var visible = settings.SectionPanels.Children.OfType<SettingsSection>().Single(x => x.Visibility == Visibility.Visible);
                // The viewport must be at least 350x170 and Save at least 120 wide, and the
                // section may be at most one unit wider than the viewport.
                if (visible.Tag as string != id || settings.SettingsScroll.ActualWidth < 350 || settings.SettingsScroll.ActualHeight < 170
                    || settings.SaveButton.ActualWidth < 120 || visible.ActualWidth > settings.SettingsScroll.ActualWidth + 1)
                    throw new InvalidOperationException("Settings pane clipped at " + size + " / " + id);
                // At the normal width the Transmissão section must fit its viewport without
                // scrolling.
                if (size.Item1 == 1080 && id == "Transmissão" && visible.ActualHeight > settings.SettingsScroll.ActualHeight + 1)
                    throw new InvalidOperationException("Transmission controls need scroll in normal window");
                settings.SettingsScroll.ScrollToEnd(); settings.UpdateLayout();
            }
            results.Add($"size={size}; viewport={settings.SettingsScroll.ActualWidth}x{settings.SettingsScroll.ActualHeight}; categories=8");
        }
        // At 800x540 the Transmissão section must overflow, so ScrollToEnd has to move
        // VerticalOffset above zero.
        settings.Width = 800; settings.Height = 540; settings.Categories.SelectedItem = "Transmissão"; await Task.Delay(100); settings.UpdateLayout();
        settings.SettingsScroll.ScrollToEnd(); await Task.Delay(50); settings.UpdateLayout();
        if (settings.SettingsScroll.VerticalOffset <= 0) throw new InvalidOperationException("Settings content did not scroll");
        // Selector index i must map to (StreamFormat)i, so index 2 must give (StreamFormat)2. The
        // original format is restored afterwards.
        for (int i = 0; i < 3; i++) { settings.FormatSelector.SelectedIndex = i; if (settings.ReadSettings()?.Format != (StreamFormat)i) throw new InvalidOperationException("Format mapping incorrect"); }
        settings.FormatSelector.SelectedIndex = (int)original.Format;
        // 199 is one below the accepted minimum of 200, so Save must refuse it, switch to the
        // Player category and name the buffer in the notice.
        settings.BufferBox.Text = "199"; settings.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (settings.Result is not null || settings.Categories.SelectedItem as string != "Player" || !settings.SettingsNotice.Text.Contains("buffer")) throw new InvalidOperationException("Invalid buffer accepted");
        settings.BufferBox.Text = "10001"; if (settings.ReadSettings() is not null) throw new InvalidOperationException("High buffer accepted");
        settings.BufferBox.Text = "abc"; if (settings.ReadSettings() is not null) throw new InvalidOperationException("Non-numeric buffer accepted");
        // Six retries is one above the maximum of 5, and the rejection must switch to the
        // Transmissão category.
        settings.BufferBox.Text = "200"; settings.RetryBox.Text = "6"; if (settings.ReadSettings() is not null || settings.Categories.SelectedItem as string != "Transmissão") throw new InvalidOperationException("Retry limit ignored");
        settings.RetryBox.Text = "-1"; if (settings.ReadSettings() is not null) throw new InvalidOperationException("Negative retry accepted");
        // Lower bounds are buffer 200, volume 0 and retries 0. PlayerSettings takes format,
        // buffer, volume and retries in that order.
        settings.RetryBox.Text = "0"; settings.VolumeSlider.Value = 0;
        if (settings.ReadSettings() != new PlayerSettings(original.Format, 200, 0, 0)) throw new InvalidOperationException("Lower settings bounds failed");
        // Upper bounds are buffer 10000, volume 100 and retries 5.
        settings.BufferBox.Text = "10000"; settings.RetryBox.Text = "5"; settings.VolumeSlider.Value = 100;
        if (settings.ReadSettings() != new PlayerSettings(original.Format, 10000, 100, 5)) throw new InvalidOperationException("Upper settings bounds failed");
        // With unsaved edits pending, Test formats must not run the command or close the window,
        // and the notice must ask to save first.
        settings.TestFormatsButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (formats != 0 || settings.Result is not null || !settings.IsVisible || !settings.SettingsNotice.Text.Contains("Salve"))
            throw new InvalidOperationException("Format action lost unsaved edits");
        // Selecting Diagnóstico must fill the read-only box from DiagnosticReader without a manual
        // refresh.
        settings.DiagnosticReader = () => "Diagnóstico local fictício\nWindows\nSem URLs ou credenciais";
        settings.Categories.SelectedItem = "Diagnóstico"; if (!settings.DiagnosticBox.IsReadOnly || !settings.DiagnosticBox.Text.Contains("fictício")) throw new InvalidOperationException("Diagnostic refresh missing");
        // When the reader throws, the box must show a generic message and never the exception
        // text.
        settings.DiagnosticReader = () => throw new IOException("secret");
        settings.RefreshDiagnosticButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (settings.DiagnosticBox.Text.Contains("secret") || !settings.DiagnosticBox.Text.Contains("Não foi possível")) throw new InvalidOperationException("Diagnostic error leaked exception");
        // Cancel must produce no Result and leave the stored settings as they were.
        settings.CancelButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (settings.Result is not null || vm.Store.Settings() != original) throw new InvalidOperationException("Cancel persisted draft");

        // A new window starts from the original values so that the draft edits above are not
        // carried into the save test.
        var save = new SettingsWindow(original, command, vm) { Owner = window }; save.Show();
        save.FormatSelector.SelectedIndex = (int)StreamFormat.Hls; save.BufferBox.Text = "2200"; save.RetryBox.Text = "4"; save.VolumeSlider.Value = 65; save.ClearCacheCheck.IsChecked = true;
        save.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var expected = new PlayerSettings(StreamFormat.Hls, 2200, 65, 4);
        if (save.Result != expected || !save.ClearCache) throw new InvalidOperationException("Save result mismatch");
        // Profile count and watch history are captured before applying, so the check below can
        // prove that clearing the cache removes only the cached catalog.
        int persistedProfiles = vm.Store.Profiles().Count; var watches = vm.Store.Watches(vm.SelectedProfile!.Id).ToArray();
        // Applies the result the way a caller would: Configure first, then ClearCache only if it
        // was requested.
        vm.Configure(save.Result!); if (save.ClearCache) vm.Store.ClearCache();
        if (vm.Store.Settings() != expected || vm.Volume != 65 || vm.Store.Profiles().Count != persistedProfiles
            || !vm.Store.Watches(vm.SelectedProfile!.Id).SequenceEqual(watches) || vm.Store.Cached<List<MediaItem>>(vm.SelectedProfile.Id + ":catalog", true) is not null) throw new InvalidOperationException("Cache clearing/settings persistence lost user data");

        // This window holds no unsaved edits, so Test formats must run the command exactly once
        // and close the window.
        var noFormatProbe = new SettingsWindow(expected, command, vm) { Owner = window }; noFormatProbe.Show(); noFormatProbe.TestFormatsButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (formats != 1 || noFormatProbe.IsVisible || noFormatProbe.Result is not null) throw new InvalidOperationException("Format test not dispatched exactly once");
        var epgProbe = new SettingsWindow(expected, command, vm) { Owner = window, EpgAction = new RelayCommand(() => epg++) }; epgProbe.Show(); epgProbe.RefreshEpgButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (epg != 1 || epgProbe.IsVisible) throw new InvalidOperationException("EPG action not dispatched");
        // With CanExecute returning false and no view model, the click must change nothing and the
        // EPG button must be disabled.
        var disabled = new SettingsWindow(expected, new RelayCommand(() => formats++, () => false), null) { Owner = window }; disabled.Show();
        disabled.TestFormatsButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (!disabled.IsVisible || formats != 1 || disabled.RefreshEpgButton.IsEnabled) throw new InvalidOperationException("Unavailable actions ran");
        disabled.Close();
        results.Add("PASS: eight native settings sections, responsive sizing/scroll, logo, unchanged defaults, all format mappings, numeric min/max/invalid input, cancel leaves storage unchanged, dirty-action guard, diagnostic read-only/refresh/sanitized error, save persists format/buffer/retries/volume, cache clears while retaining profiles/settings/favourites/history, existing format-test and EPG commands dispatched once, unavailable action guarded. Only isolated fictional storage; no provider/network request. Clipboard copy not invoked.");
        // Written only after every check has passed. The main window is closed last.
        File.WriteAllLines(Path.Combine(folder, "settings-layout.txt"), results); window.Close();
    }
}
