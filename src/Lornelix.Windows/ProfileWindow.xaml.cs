using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

public partial class ProfileWindow : Window
{
    private readonly string _id;
    public AccessProfile? Result { get; private set; }

    public ProfileWindow(AccessProfile? profile)
    {
        InitializeComponent();
        _id = profile?.Id ?? Guid.NewGuid().ToString("N");
        Title = profile is null ? "Adicionar acesso" : "Editar acesso";
        KindBox.SelectedIndex = (int)(profile?.Kind ?? SourceKind.Xtream);
        NameBox.Text = profile?.Name ?? "";
        AddressBox.Text = profile?.Address ?? "";
        UserBox.Text = profile?.Username ?? "";
        PasswordField.Password = profile?.Password ?? "";
        EpgBox.Text = profile?.EpgUrl ?? "";
        SourceInitialized += (_, _) => DesktopChrome.Apply(this);
    }

    private void KindChanged(object sender, SelectionChangedEventArgs e)
    {
        bool xtream = KindBox.SelectedIndex == (int)SourceKind.Xtream;
        CredentialsPanel.Visibility = xtream ? Visibility.Visible : Visibility.Collapsed;
        AddressLabel.Text = xtream ? "Servidor (http:// ou https://)" : "Arquivo ou endereço da lista M3U/M3U8";
    }

    private AccessProfile Read()
    {
        var kind = (SourceKind)KindBox.SelectedIndex;
        string name = NameBox.Text.Trim(), address = AddressBox.Text.Trim(), epg = EpgBox.Text.Trim();
        if (kind == SourceKind.Xtream)
        {
            SourceValidation.Server(address);
            if (UserBox.Text.Trim().Length == 0 || PasswordField.Password.Length == 0) throw new ArgumentException("Informe usuário e senha do acesso Xtream.");
        }
        else if (!File.Exists(address)) SourceValidation.Http(address);
        if (epg.Length > 0 && !File.Exists(epg)) SourceValidation.Http(epg);
        return kind == SourceKind.Xtream
            ? new AccessProfile(_id, name, kind, address, UserBox.Text.Trim(), PasswordField.Password, epg.Length == 0 ? null : epg)
            : new AccessProfile(_id, name, kind, address, "", "", epg.Length == 0 ? null : epg);
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try { Result = Read(); }
        catch (ArgumentException error) { ProfileNotice.Text = error.Message; return; }
        try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
    }

    private void CancelClick(object sender, RoutedEventArgs e) => Close();

    private void OnProfileKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
}
