/*
 * Turns the home fixture into a live-TV fixture. Prepare runs HomePreview.Prepare, writes a
 * still-picture raw video file into the same root, and replaces the cached catalogue with the live
 * channels pointed at that file. It also caches three guide entries per channel around the current
 * time. ShowAsync opens the window on the TV filter and starts the first channel. CheckAsync
 * checks the TV layout at four sizes, then asserts favourites, guide, fullscreen and stop
 * behaviour and writes live-layout.txt.
 */
using Lornelix.Core;
using Lornelix.Infrastructure;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lornelix.Windows;

/// <summary>
/// Verification fixture for the TV section. It generates only local synthetic video,
/// logos and EPG data. It does not contact or test a real provider.
/// </summary>
internal static class LivePreview
{
    private static string Prepare(string folder)
    {
        // Rounds to nearest and clamps to 0–255 before the byte cast, so out-of-range results
        // saturate instead of wrapping.
        byte Convert(double value) =>
            (byte)Math.Clamp((int)Math.Round(value), 0, 255);
        string fixtureRoot = HomePreview.Prepare(folder);
        var store = new Storage(fixtureRoot, new DpapiProtector());
        string videoPath = Path.Combine(fixtureRoot, "live-preview.y4m");
        var logoImage = new BitmapImage();
        logoImage.BeginInit();
        // Index 0 gives the amber palette at 1280×440, and OnLoad decodes the whole stream at
        // EndInit.
        logoImage.StreamSource = new MemoryStream(HomePreview.DrawArtwork(0, true, false, ""));
        logoImage.CacheOption = BitmapCacheOption.OnLoad;
        logoImage.EndInit();

        const int width = 320, height = 180, frames = 600;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The banner is stretched into 320×180, changing its aspect from about 2.9:1 to 16:9.
            dc.DrawImage(logoImage, new(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        byte[] pixelBytes = new byte[width * height * 4];
        bitmap.CopyPixels(pixelBytes, width * 4, 0);
        byte[] luma = new byte[width * height];
        byte[] cb = new byte[(width / 2) * (height / 2)], cr = new byte[cb.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int pixel = (y * width + x) * 4;
                // Pbgra32 stores bytes in blue, green, red, alpha order, hence these offsets.
                double r = pixelBytes[pixel + 2], g = pixelBytes[pixel + 1], b = pixelBytes[pixel];
                // Uses studio-range BT.601 coefficients: black gives Y 16 and white about 235,
                // with Cb and Cr centred on 128.
                luma[y * width + x] = Convert(16 + .257 * r + .504 * g + .098 * b);
                // The 4:2:0 subsampling keeps the top-left pixel of each 2×2 block rather than an
                // average, which gives 160×90 chroma planes.
                if ((y & 1) == 0 && (x & 1) == 0)
                {
                    int chroma = (y / 2) * (width / 2) + x / 2;
                    cb[chroma] = Convert(128 - .148 * r - .291 * g + .439 * b);
                    cr[chroma] = Convert(128 + .439 * r - .368 * g - .071 * b);
                }
            }
        }
        using (var output = File.Create(videoPath))
        {
            // The header declares 5 frames per second, progressive scan, square pixels and 4:2:0
            // chroma. Each of the 600 identical frames is 57600 + 2 × 14400 = 86400 bytes, making
            // a 120-second still picture.
            output.Write(System.Text.Encoding.ASCII.GetBytes($"YUV4MPEG2 W{width} H{height} F5:1 Ip A1:1 C420jpeg\n"));
            for (int frame = 0; frame < frames; frame++)
            {
                output.Write("FRAME\n"u8);
                output.Write(luma); output.Write(cb); output.Write(cr);
            }
        }

        // The catalogue is replaced with only the 14 live channels, each pointing at the local
        // file's URI and using its own id as guide id. Films and series are therefore absent from
        // this fixture.
        var channels = store.Cached<List<MediaItem>>("home-design:catalog", true)!
            .Where(x => x.Kind == ContentKind.Live)
            .Select(x => x with { Url = new Uri(videoPath).AbsoluteUri, EpgId = x.Id }).ToArray();
        store.Cache("home-design:catalog", channels, TimeSpan.FromDays(1));
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Each channel gets three consecutive programmes: one that began 20 minutes ago and ends
        // in 25, then two 30-minute slots. CheckAsync expects the first as current and the second
        // as next.
        var entries = channels.SelectMany(x => new[]
        {
            new EpgEntry(x.Id, "Horizontes do Brasil", now.AddMinutes(-20), now.AddMinutes(25), "Programa fictício"),
            new EpgEntry(x.Id, "Cultura em movimento", now.AddMinutes(25), now.AddMinutes(55), "Programa fictício"),
            new EpgEntry(x.Id, "Janelas do mundo", now.AddMinutes(55), now.AddMinutes(85), "Programa fictício")
        }).ToList();
        store.Cache("home-design:epg", entries, TimeSpan.FromDays(1));
        return fixtureRoot;
    }

    internal static async Task ShowAsync(string folder)
    {
        var window = new MainWindow(Prepare(folder)) { Title = "Área41 Connecta · TV (prévia fictícia)", Width = 1920, Height = 1080, Left = 0, Top = 0 };
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not (System.Windows.Input.Key.F8 or System.Windows.Input.Key.F9)) return;
            window.WindowState = WindowState.Normal;
            window.Width = e.Key == System.Windows.Input.Key.F8 ? 1366 : 1920;
            window.Height = e.Key == System.Windows.Input.Key.F8 ? 768 : 1080;
            e.Handled = true;
        };
        Application.Current.MainWindow = window;
        window.Show();
        Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        var vm = (MainViewModel)window.DataContext;
        vm.Filter("TV ao vivo");
        // Playback starts on the first listed channel once the window is shown and the TV filter
        // is applied.
        await vm.SwitchChannelAsync(vm.LiveChannels[0]);
    }

    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        string fixtureRoot = Prepare(folder);
        var window = new MainWindow(fixtureRoot);
        window.Show();
        var vm = (MainViewModel)window.DataContext;
        vm.Filter("TV ao vivo");
        window.UpdateLayout();
        // Before playback, both the browser and the empty-player placeholder must be visible.
        if (window.ChannelBrowser.Visibility != Visibility.Visible || window.LivePlayerEmpty.Visibility != Visibility.Visible) throw new InvalidOperationException("TV browse state missing");
        await vm.SwitchChannelAsync(vm.LiveChannels[0]);
        var results = new List<string>();
        foreach (var size in new[] { (1920d, 1080d), (1366d, 768d), (2560d, 1440d), (1093d, 614d) })
        {
            window.Width = size.Item1; window.Height = size.Item2;
            await Task.Delay(200);
            window.UpdateLayout();
            // The tuple prints as (width, height) in the failure message.
            if (window.ChannelList.ActualWidth < 180 || window.LiveCategorySelector.ActualWidth < 130 || window.VideoBorder.ActualWidth < 260 || window.VideoBorder.ActualHeight < 180 || window.GuidePanel.ActualHeight < 130) throw new InvalidOperationException("TV clipped at " + size);
            results.Add($"requested={size}; actual={window.ActualWidth}x{window.ActualHeight}; channels={window.ChannelList.ActualWidth}; video={window.VideoBorder.ActualWidth}x{window.VideoBorder.ActualHeight}");
        }
        var channel = vm.LiveChannels[0];
        string playingId = vm.CurrentChannelId;
        // Favouriting the playing channel and enabling the favourites filter must list exactly one
        // channel while the same channel keeps playing. Removing the favourite must then empty the
        // filtered list.
        vm.ToggleChannelFavorite(channel);
        vm.LiveFavoritesOnly = true;
        if (vm.LiveChannels.Count != 1 || !channel.IsFavorite || vm.CurrentChannelId != playingId || !vm.Player.Native.IsPlaying) throw new InvalidOperationException("Favorite filter interrupted playback");
        vm.ToggleChannelFavorite(channel);
        if (vm.LiveChannels.Count != 0 || channel.IsFavorite) throw new InvalidOperationException("Favorite removal did not refresh list");
        vm.LiveFavoritesOnly = false;
        // The current programme began 20 minutes into a 45-minute slot, so its progress is about
        // 44%, and any value at or below zero fails.
        if (vm.LivePrograms.Count != 3 || vm.CurrentProgram != "Horizontes do Brasil" || vm.NextProgram != "Cultura em movimento" || !vm.LivePrograms[0].IsCurrent || vm.LivePrograms[0].Progress <= 0) throw new InvalidOperationException("Current/next EPG failed");
        window.ToggleFullscreen();
        window.UpdateLayout();
        // Fullscreen must collapse the browser and the guide, and leaving it must restore them
        // with the same channel.
        if (window.ChannelBrowser.Visibility != Visibility.Collapsed || window.GuidePanel.Visibility != Visibility.Collapsed) throw new InvalidOperationException("Fullscreen panels remained");
        window.ToggleFullscreen();
        window.UpdateLayout();
        if (vm.CurrentChannelId != playingId || window.ChannelBrowser.Visibility != Visibility.Visible) throw new InvalidOperationException("Fullscreen lost channel");
        // Stopping must return to browsing with the empty-player placeholder and stay in the TV
        // section.
        vm.Stop();
        window.UpdateLayout();
        if (window.ChannelBrowser.Visibility != Visibility.Visible || window.LivePlayerEmpty.Visibility != Visibility.Visible) throw new InvalidOperationException("Stop lost TV navigation");
        results.Add("PASS: three-area TV before/after playback, layouts, favourite toggle/filter without stopping, current/next/time/progress EPG, fullscreen restoration, stop preserves browsing. Local synthetic video only; no provider request.");
        File.WriteAllLines(Path.Combine(folder, "live-layout.txt"), results);
        window.Close();
    }
}
