/*
 * Shows a loading window with an optional logo and a progress bar while a caller-supplied load
 * runs, then reports completion and pauses briefly.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Lornelix.Windows;

public partial class ContentLoadingWindow : Window
{
    public ContentLoadingWindow()
    {
        InitializeComponent();
        // The logo is optional, and a missing file leaves the image empty instead of throwing.
        var logo = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        if (File.Exists(logo))
        {
            var image = new BitmapImage();
            image.BeginInit(); image.UriSource = new Uri(logo); image.DecodePixelWidth = 900; image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit(); image.Freeze();
            LoadingLogo.Source = image;
        }
    }

    public async Task RunAsync(Func<IProgress<(double Percent,string Stage)>, Task> load)
    {
        // Progress<T> posts reports to the context it was created on, so the handler can update
        // controls directly.
        var progress = new Progress<(double Percent,string Stage)>(value =>
        {
            LoadingProgress.Value = Math.Clamp(value.Percent, 0, 100);
            LoadingStage.Text = value.Stage;
        });
        await load(progress);
        ((IProgress<(double Percent,string Stage)>)progress).Report((100, "Conteúdo pronto"));
        // This short pause keeps the final 100% state on screen before the caller continues.
        await Task.Delay(260);
    }
}
