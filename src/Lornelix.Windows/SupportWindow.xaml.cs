/*
 * Shows a support dialog that fills DiagnosticBox with the view model's diagnostic text and lets
 * the user copy it, save it to a text file, or open an email or web address through the shell.
 * Handled failures are reported in the Notice text block rather than in a separate dialog.
 */
using Lornelix.Infrastructure;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
namespace Lornelix.Windows;

public partial class SupportWindow : Window
{
    public SupportWindow(MainViewModel vm)
    {
        InitializeComponent();
        DiagnosticBox.Text = vm.Diagnostic();
        // Nunca deixe a janela nascer maior que a área útil: XAML fixo não deve
        // esconder o botão Fechar em notebooks 1366x768 ou tela 125% no Windows.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 32);
        // DesktopChrome.Apply runs on SourceInitialized, once the native window handle exists,
        // rather than directly in the constructor.
        SourceInitialized += (_, _) => DesktopChrome.Apply(this);
    }
    void EmailClick(object sender, RoutedEventArgs e) => Open("mailto:suporte@helpdesk.example?subject=" + Uri.EscapeDataString("Suporte Área41 Connecta " + typeof(App).Assembly.GetName().Version?.ToString(3)));
    void WebsiteClick(object sender, RoutedEventArgs e) => Open("https://product-site.example");
    void Open(string address)
    {
        // UseShellExecute hands the address to the default handler for its scheme; if no handler
        // starts, the notice tells the user to open it themselves.
        try
        { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception) { Notice.Text = "Abra o site ou o e-mail no aplicativo de sua preferência."; }
    }
    void CopyClick(object sender, RoutedEventArgs e)
    {
        // Only ExternalException is caught, the error family Clipboard.SetText uses when the
        // clipboard cannot be opened.
        try { Clipboard.SetText(DiagnosticBox.Text); Notice.Text = "Diagnóstico copiado."; }
        catch (ExternalException) { Notice.Text = "Não foi possível copiar. Tente novamente."; }
    }
    void SaveClick(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = "Lornelix-Diagnostico.txt", Filter = "Texto (*.txt)|*.txt" };
        // ShowDialog returns a nullable bool, so both cancel (false) and null leave without
        // writing anything.
        if (d.ShowDialog(this) != true)
            return;
        try { File.WriteAllText(d.FileName, DiagnosticBox.Text); Notice.Text = "Diagnóstico salvo. Nenhum arquivo foi enviado automaticamente."; }
        catch (Exception) { Notice.Text = "Não foi possível salvar. Escolha outra pasta."; }
    }
    void CloseClick(object sender, RoutedEventArgs e) => Close();
}
