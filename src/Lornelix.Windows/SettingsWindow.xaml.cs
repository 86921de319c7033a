/*
 * Runs a WPF settings dialog for the player. The constructor fills the controls from the given
 * PlayerSettings and, when a MainViewModel is supplied, from its store, profile and player. The
 * category list shows one SettingsSection at a time. Saving validates the form through
 * ReadSettings, exposes Result and ClearCache to the caller, and writes the reduce-motion
 * preference straight to the store. Action buttons run a command only when the form has no pending
 * edits. Backup export and import go through PersonalBackupService, and without a view model most
 * of these features do nothing or are disabled.
 */
using Lornelix.Core;
using Lornelix.Infrastructure;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace Lornelix.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Reduce-motion value captured when the dialog opened, so RunAction can tell whether the
    /// checkbox was changed without saving.
    /// </summary>
    private readonly bool _originalMotion;
    /// <summary>
    /// Stays null unless Save passes validation, so a null Result tells the caller the dialog was
    /// cancelled or closed.
    /// </summary>
    public PlayerSettings? Result { get; private set; }
    public bool ClearCache { get; private set; }
    /// <summary>
    /// Without a view model this returns a fixed hint instead of real diagnostic text.
    /// </summary>
    internal Func<string> DiagnosticReader { get; set; }
    internal ICommand? EpgAction { get; set; }
    /// <summary>
    /// _original is the baseline that RunAction compares against a freshly read PlayerSettings with
    /// != to detect unsaved edits.
    /// </summary>
    private readonly MainViewModel? _vm; private readonly PlayerSettings _original; private readonly ICommand? _testFormats;
    public SettingsWindow(PlayerSettings settings, ICommand? testFormats = null, MainViewModel? vm = null)
    {
        _vm = vm; _original = settings; _testFormats = testFormats; EpgAction = vm?.RefreshEpgCommand;
        DiagnosticReader = vm is null ? () => "Abra as configurações pelo player para consultar o diagnóstico." : vm.Diagnostic;
        InitializeComponent();
        // With no view model the preference defaults to false.
        _originalMotion = vm?.Store.Preference<bool>("ui:reduce-motion") ?? false; ReduceMotionCheck.IsChecked = _originalMotion;
        // Keeps the window inside the work area with a 32 pixel margin, but never below its
        // minimum size. For example, with a work area 1000 wide, Width 1200 and MinWidth 800, the
        // result is min(1200, max(800, 968)) = 968.
        Width = Math.Min(Width, Math.Max(MinWidth, SystemParameters.WorkArea.Width - 32)); Height = Math.Min(Height, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 32));
        FormatSelector.ItemsSource = new[] { "Automático", "MPEG-TS", "HLS/M3U8" };
        // The selector index is cast to and from StreamFormat, so these three strings must stay in
        // the enum's value order 0 to 2.
        FormatSelector.SelectedIndex = (int)settings.Format;
        BufferBox.Text = settings.CacheMs.ToString(); RetryBox.Text = settings.RetryCount.ToString(); VolumeSlider.Value = settings.Volume;
        CurrentAccess.Text = vm?.SelectedProfile?.Name ?? "Nenhum acesso selecionado";
        EpgStatus.Text = vm?.SelectedProfile is null ? "Selecione um acesso no player para atualizar o guia." : "O guia utiliza a configuração XMLTV ou a programação fornecida pelo acesso em uso.";
        TestFormatsButton.IsEnabled = testFormats is not null; RefreshEpgButton.IsEnabled = vm?.SelectedProfile is not null;
        VersionText.Text = "Versão " + typeof(App).Assembly.GetName().Version?.ToString(3) + " · Windows x64";
        RuntimeText.Text = $".NET {Environment.Version}" + (vm is null ? "" : $" · LibVLC {vm.Player.Version}");
        // OnLoad decodes the file during EndInit, so the image does not keep the file open.
        // DecodePixelWidth limits the decoded size.
        string logo = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"); if (File.Exists(logo)) { var bi = new System.Windows.Media.Imaging.BitmapImage(); bi.BeginInit(); bi.UriSource = new Uri(logo); bi.DecodePixelWidth = 540; bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bi.EndInit(); OfficialLogo.Source = bi; }
        // Each string must equal the Tag of one SettingsSection, because CategoryChanged shows
        // sections by that equality.
        Categories.ItemsSource = new[] { "Geral", "Player", "Transmissão", "Aparência", "EPG", "Cache", "Diagnóstico", "Sobre" }; Categories.SelectedIndex = 0;
        // Chrome is applied at SourceInitialized, the point where the window's native handle
        // exists.
        SourceInitialized += (_, _) => DesktopChrome.Apply(this);
    }

    private void CategoryChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The selection handler can fire while the XAML is still loading, before SectionPanels is
        // assigned.
        if (SectionPanels is null) return;
        foreach (var section in SectionPanels.Children.OfType<SettingsSection>()) section.Visibility = Equals(section.Tag, Categories.SelectedItem) ? Visibility.Visible : Visibility.Collapsed;
        SettingsScroll.ScrollToTop();
        // Diagnostic text is re-read each time its section is opened, not once when the window is
        // created.
        if (Categories.SelectedItem as string == "Diagnóstico") ReadDiagnostic();
    }

    internal PlayerSettings? ReadSettings()
    {
        // Each failed check jumps to the category holding the bad field and returns null. For
        // example, a buffer of "150" or "abc" selects Player.
        if (!int.TryParse(BufferBox.Text, out int buffer) || buffer is < 200 or > 10000) { Categories.SelectedItem = "Player"; SettingsNotice.Text = "Informe um buffer entre 200 e 10.000 ms."; BufferBox.Focus(); return null; }
        if (!int.TryParse(RetryBox.Text, out int retry) || retry is < 0 or > 5) { Categories.SelectedItem = "Transmissão"; SettingsNotice.Text = "Informe de 0 a 5 novas tentativas."; RetryBox.Focus(); return null; }
        int format = FormatSelector.SelectedIndex;
        if (format is < 0 or > 2) { Categories.SelectedItem = "Transmissão"; SettingsNotice.Text = "Escolha um formato de transmissão."; return null; }
        // Volume is rounded to an int, so a slider value of 72.6 becomes 73.
        return new PlayerSettings((StreamFormat)FormatSelector.SelectedIndex, buffer, (int)Math.Round(VolumeSlider.Value), retry);
    }
    private void SaveClick(object sender, RoutedEventArgs e)
    {
        var next = ReadSettings(); if (next is null) return; Result = next; ClearCache = ClearCacheCheck.IsChecked == true; _vm?.Store.SavePreference("ui:reduce-motion", ReduceMotionCheck.IsChecked == true);
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, so the handler falls back to a plain Close.
        try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
    }
    private void GuideSourcesClick(object sender, RoutedEventArgs e)
    {
        if (_vm?.SelectedProfile is null) { SettingsNotice.Text = "Selecione um acesso primeiro."; return; }
        new EpgSourcesWindow(_vm) { Owner = this }.ShowDialog();
    }
    private void CancelClick(object sender, RoutedEventArgs e) => Close();

    private void RunAction(ICommand? command)
    {
        // A null command fails this check as well, because the null-conditional result is not
        // true.
        if (command?.CanExecute(null) != true) { SettingsNotice.Text = "Esta ação não está disponível no momento."; return; }
        var next = ReadSettings(); if (next is null) return;
        // Close discards unsaved edits, so the action is refused if the settings, the cache
        // checkbox or the reduce-motion checkbox differ from what was loaded.
        if (next != _original || ClearCacheCheck.IsChecked == true || (ReduceMotionCheck.IsChecked == true) != _originalMotion) { SettingsNotice.Text = "Salve ou cancele suas alterações antes de iniciar esta ação."; return; }
        // The dialog closes before the command runs, so the command executes after the settings
        // window is gone.
        Close(); command.Execute(null);
    }
    private void TestFormatsClick(object sender, RoutedEventArgs e) => RunAction(_testFormats);
    private void RefreshEpgClick(object sender, RoutedEventArgs e) => RunAction(EpgAction);
    private void ReadDiagnostic() { try { DiagnosticBox.Text = DiagnosticReader(); } catch (Exception) { DiagnosticBox.Text = "Não foi possível carregar o diagnóstico local."; } }
    private void RefreshDiagnosticClick(object sender, RoutedEventArgs e) { ReadDiagnostic(); SettingsNotice.Text = "Diagnóstico atualizado no dispositivo."; }
    private void CopyDiagnosticClick(object sender, RoutedEventArgs e)
    { try { Clipboard.SetText(DiagnosticBox.Text); SettingsNotice.Text = "Diagnóstico copiado."; } catch (System.Runtime.InteropServices.ExternalException) { SettingsNotice.Text = "Não foi possível copiar. Tente novamente."; } }
    /// <summary>
    /// Shows a progress text, then whatever message the update controller holds after the check
    /// finishes.
    /// </summary>
    private async void CheckUpdateClick(object sender, RoutedEventArgs e) { UpdateStatus.Text = "Consultando o site oficial…"; await AppUpdateController.Current.CheckAsync(true); UpdateStatus.Text = AppUpdateController.Current.Message; }

    private void ExportBackupClick(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var dialog = new SaveFileDialog { FileName = "Lornelix-Backup.json", Filter = "Backup Área41 (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        // Any failure while serializing or writing ends in the same generic notice.
        try { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(PersonalBackupService.Export(_vm.Store), new JsonSerializerOptions { WriteIndented = true })); SettingsNotice.Text = "Favoritos e ajustes exportados. O backup não inclui credenciais."; }
        catch (Exception) { SettingsNotice.Text = "Não foi possível exportar. Escolha outra pasta."; }
    }
    private void ImportBackupClick(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var dialog = new OpenFileDialog { Filter = "Backup Área41 (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Files over 5,000,000 bytes are rejected before being read into memory. The thrown
            // exception lands in the shared catch below.
            if (new FileInfo(dialog.FileName).Length > 5_000_000L) throw new InvalidDataException();
            PersonalBackup backup = PersonalBackupService.Read(File.ReadAllText(dialog.FileName));
            // Confirmation is asked only after the file parsed, so an invalid file fails without a
            // prompt.
            if (MessageBox.Show(this, "Importar os favoritos e ajustes? Os favoritos atuais serão preservados e os ajustes serão substituídos.", "Importar backup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Import returns the number of associated favorites. The view model then applies the
            // backup settings, refreshes appearance and re-filters the current section.
            int favorites = PersonalBackupService.Import(_vm.Store, backup); _vm.Configure(backup.Settings); _vm.AppearanceChanged(); _vm.Filter(_vm.CurrentSection);
            MessageBox.Show(this, $"Backup importado: {favorites} itens associados. Os ajustes foram aplicados.", "Backup Área41"); Close();
        }
        catch (Exception) { SettingsNotice.Text = "Backup inválido ou indisponível. Confira o arquivo e cadastre o mesmo acesso."; }
    }
    private void OnSettingsKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes without saving, the same as Cancel, and marks the key handled.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
    }
