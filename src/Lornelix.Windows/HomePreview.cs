/*
 * Builds a fictitious catalogue under a given folder and opens or checks the main window against
 * it. Prepare creates a storage root, saves one playlist profile, caches 44 generated items with
 * PNG artwork from DrawArtwork, marks that profile active and records progress and favourite
 * entries. Show and CheckAsync both call Prepare and then build MainWindow over the root it
 * returns. CheckAsync resizes the window through six sizes, asserts layout bounds and saves a
 * screenshot for each. It then drives search, scrolling and filtering through the view model and
 * writes a text report.
 */
using Lornelix.Core;
using Lornelix.Infrastructure;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lornelix.Windows;

/// <summary>
/// Verification/screenshot fixture only. It writes entirely under the requested artifact
/// directory: no credential, user profile, bundled playlist or provider endpoint is touched.
/// </summary>
internal static class HomePreview
{
    /// <summary>
    /// Returns folder/home-fixture, which MainWindow receives as its data root. Items are appended
    /// in a fixed order: films at indices 0–17, series at 18–29 and channels at 30–43. The watch
    /// and favourite loops below address items by these indices.
    /// </summary>
    internal static string Prepare(string folder)
    {
        string previewRoot = Path.Combine(folder, "home-fixture");
        Storage store = new(previewRoot, new DpapiProtector());
        AccessProfile profile = new("home-design", "Prévia Área41", SourceKind.Playlist,
            "https://example.invalid/demo.m3u", "", "", "");
        store.SaveProfile(profile);
        string[] titles = ["Horizonte 41", "Órbita silenciosa", "O último farol", "Entre tempestades", "Rota do amanhã",
            "Cidade de vidro", "Além da neblina", "Maré profunda", "Novo amanhecer", "Linha do tempo",
            "Fronteira azul", "Noite em trânsito", "Atlas perdido", "Ponto de encontro", "Caminho do sol",
            "Última estação", "Sinal distante", "Estrelas do norte"];
        string[] genres = ["Aventura", "Ficção científica", "Drama", "Suspense"];
        var items = new List<MediaItem>();
        for (int i = 0; i < 18; i++)
        {
            items.Add(new("film-" + i, titles[i], ContentKind.Movie, genres[i % 4], "https://example.invalid/film.mp4", "", "mp4", "",
                Artwork("film-" + i, false), Artwork("film-" + i, true), i == 0 ? "Uma jornada por lugares desconhecidos, onde cada descoberta aponta um novo caminho. Conteúdo fictício para a prévia visual." : ""));
        }
        for (int i = 0; i < 12; i++)
        {
            // Series titles reuse the film titles shifted by four and genres shifted by one, so
            // series-0 becomes "Série Rota do amanhã" in "Ficção científica".
            items.Add(new("series-" + i, "Série " + titles[(i + 4) % 18], ContentKind.Series, genres[(i + 1) % 4], i.ToString(), "", "mp4", "",
                Artwork("series-" + i, false), Artwork("series-" + i, true)));
        }
        for (int i = 0; i < 14; i++)
        {
            items.Add(new("channel-" + i, "Canal " + (i + 1).ToString("D2"), ContentKind.Live,
                new[] { "Notícias", "Cultura", "Esportes", "Variedades" }[i % 4], "https://example.invalid/live.ts", "", "mp4", "",
                Artwork("channel-" + i, false, true)));
        }
        // LivePreview.Prepare later reads and replaces this catalogue through the literal key
        // home-design:catalog.
        store.Cache(profile.Id + ":catalog", items, TimeSpan.FromDays(7));
        store.Cache("app:active-profile", profile.Id, TimeSpan.FromDays(7));
        for (int i = 0; i < 4; i++)
        {
            // Entries for film-0 to film-3. The position 900000 + i * 600000 against a fixed
            // 6000000 puts film-0 at 15% and film-3 at 45%. Each timestamp is one minute older
            // than the one before, so film-0 is the most recent.
            store.SaveWatch(new(profile.Id, items[i].Id, i % 2 == 0, 900000 + i * 600000, 6000000, DateTimeOffset.UtcNow.AddMinutes(-i)));
        }
        foreach (int favouriteIndex in new[] { 5, 7, 18, 19 })
        {
            // Indices 5, 7, 18 and 19 are film-5, film-7, series-0 and series-1; their entries
            // carry zero progress and the minimum timestamp.
            store.SaveWatch(new(profile.Id, items[favouriteIndex].Id, true, 0, 0, DateTimeOffset.MinValue));
        }
        return previewRoot;

        // Runs while the item's constructor arguments are evaluated, before Add, so items.Count
        // equals the index the new item will take and both artworks of one item share it. The PNG
        // is cached under the profile id plus the uppercase hex SHA-256 of the address, and only
        // the address goes on the item.
        string Artwork(string id, bool landscape, bool channel = false)
        {
            string address = "https://example.invalid/design/" + id + (landscape ? "-wide" : "") + ".png";
            int index = items.Count;
            byte[] png = DrawArtwork(index, landscape, channel, titles[index % titles.Length]);
            store.Cache(profile.Id + ":art:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(address))), png, TimeSpan.FromDays(7));
            return address;
        }
    }

    /// <summary>
    /// Renders a poster (320×480), a wide banner (1280×440, which takes precedence over channel) or
    /// a channel tile (160×100) to PNG bytes. An index divisible by three selects the amber
    /// palette, and the index also sets the phase of the hills and dots. The same index therefore
    /// always gives the same image, while neighbouring indices differ.
    /// </summary>
    internal static byte[] DrawArtwork(int index, bool wide, bool channel, string title)
    {
        int width = wide ? 1280 : channel ? 160 : 320, height = wide ? 440 : channel ? 100 : 480;
        bool gold = index % 3 == 0;
        Color dark = gold ? Color.FromRgb(59, 31, 17) : Color.FromRgb(13, 32, 50);
        Color mid = gold ? Color.FromRgb(163, 87, 29) : Color.FromRgb(38, 93, 114);
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            var panel = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
            panel.GradientStops.Add(new(dark, 0));
            panel.GradientStops.Add(new(mid, .6));
            panel.GradientStops.Add(new(Color.FromRgb(8, 14, 22), 1));
            dc.DrawRectangle(panel, null, new(0, 0, width, height));
            var moon = new RadialGradientBrush(gold ? Color.FromArgb(170, 247, 179, 69) : Color.FromArgb(150, 116, 208, 229), Colors.Transparent);
            dc.DrawEllipse(moon, null, new(width * .72, height * .30), width * .30, height * .45);
            dc.DrawEllipse(new SolidColorBrush(gold ? Color.FromRgb(234, 171, 92) : Color.FromRgb(147, 185, 189)), null, new(width * .72, height * .28), height * .085, height * .085);
            // Draws four closed hill silhouettes, each running from the bottom-left corner through
            // 13 sine points to the bottom-right corner. Each layer sits 11% of the height lower
            // and is darker than the one before. On a 480-high poster, layer 0 centres at 211
            // pixels and swings up to 53 either way.
            for (int layer = 0; layer < 4; layer++)
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(new(0, height), true, true);
                    for (int x = 0; x <= 12; x++)
                    {
                        context.LineTo(new(x * width / 12.0, height * (.44 + layer * .11) + Math.Sin(x * 1.7 + index + layer) * height * .11), true, false);
                    }
                    context.LineTo(new(width, height), true, false);
                }
                geometry.Freeze();
                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb((byte)(26 - layer * 4), (byte)(36 - layer * 6), (byte)(45 - layer * 7))), null, geometry);
            }
            var dots = new SolidColorBrush(Color.FromArgb(70, 218, 229, 234));
            for (int dot = 0; dot < 30; dot++)
            {
                // Modular arithmetic spreads thirty faint dots across the full width and the top
                // third of the height.
                dc.DrawEllipse(dots, null, new((dot * 83 + index * 39) % width, (dot * 31 + index * 9) % (height / 3)), .7, .7);
            }
            if (!wide)
            {
                // Posters show the upper-cased title with every space turned into a line break,
                // one word per line, starting 59% down. Channel tiles show a fixed label instead.
                // A width limit of width − 40 plus the 20-pixel offset leaves a 20-pixel margin on
                // both sides.
                var text = new FormattedText(channel ? "A41" : title.ToUpperInvariant().Replace(' ', '\n'), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI Semibold"),
                    channel ? 23 : 28, Brushes.White, 1) { MaxTextWidth = width - 40 };
                dc.DrawText(text, new(20, channel ? height * .27 : height * .59));
                if (!channel)
                {
                    var caption = new FormattedText("PRÉVIA • CONTEÚDO FICTÍCIO", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 8,
                        new SolidColorBrush(Color.FromRgb(154, 163, 174)), 1);
                    dc.DrawText(caption, new(20, height - 25));
                }
            }
        }
        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches width and
        // height exactly.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Opens the preview interactively; F8 and F9 switch between 1366×768 and 1920×1080.
    /// </summary>
    internal static void Show(string folder)
    {
        Directory.CreateDirectory(folder);
        string previewRoot = Prepare(folder);
        var window = new MainWindow(previewRoot) { Title = "Área41 Connecta · Prévia Home (conteúdo fictício)", Width = 1920, Height = 1080 };
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not (Key.F8 or Key.F9)) return;
            // Returning to Normal state first lets the new size take effect. Marking the key
            // handled keeps it from reaching other handlers.
            window.WindowState = WindowState.Normal;
            window.Width = e.Key == Key.F8 ? 1366 : 1920;
            window.Height = e.Key == Key.F8 ? 768 : 1080;
            window.Left = 0;
            window.Top = 0;
            e.Handled = true;
        };
        Application.Current.MainWindow = window;
        window.Show();
        Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
    }

    /// <summary>
    /// Throws InvalidOperationException on the first failed assertion. Otherwise it writes one
    /// screenshot per size and home-layout.txt into folder, then closes the window.
    /// </summary>
    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        string previewRoot = Prepare(folder);
        var window = new MainWindow(previewRoot) { Title = "Área41 · validação real do Shell e Home" };
        window.Show();
        var results = new List<string>();
        // Each label names the error message and the screenshot. 1366×768 at 125% scaling is
        // 1092.8×614.4, rounded here to 1093×614, and 960×540 is 1920×1080 at 200%.
        foreach (var size in new[] { (1920d, 1080d, "1920"), (1366d, 768d, "1366"), (2560d, 1440d, "1440p"), (3840d, 2160d, "4k"), (1093d, 614d, "1366-125-logical"), (960d, 540d, "compact-logical") })
        {
            window.Width = size.Item1; window.Height = size.Item2;
            // The delay and the ContextIdle yield let the resize pass through layout and rendering
            // before UpdateLayout forces any remaining measure and arrange.
            await Task.Delay(350);
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            window.UpdateLayout();
            // An empty rectangle for the first character means the search box has no laid-out text
            // area.
            if (window.HomeHero.ActualWidth < 500d || window.SearchBox.ActualWidth < 200d || window.NavigationRail.ActualWidth < 200d || window.SearchBox.GetRectFromCharacterIndex(0).IsEmpty) throw new InvalidOperationException("Shell clipped at " + size.Item3);
            double contentWidth = window.HomeDashboard.ActualWidth;
            var heroRight = window.HomeHero.TransformToAncestor(window.HomeDashboard).Transform(new Point(window.HomeHero.ActualWidth, 0));
            // The hero's right edge, mapped into dashboard coordinates, may overrun the dashboard
            // width by at most one unit of rounding.
            if (heroRight.X > contentWidth + 1) throw new InvalidOperationException("Hero exceeded viewport at " + size.Item3);
            var searchRight = window.SearchBox.TransformToAncestor(window.Header).Transform(new Point(window.SearchBox.ActualWidth, 0));
            var accessLeft = window.ProfileSelector.TransformToAncestor(window.Header).Transform(new Point(0, 0));
            // Both edges are compared in header coordinates, and touching counts as overlap.
            if (searchRight.X >= accessLeft.X) throw new InvalidOperationException("Topbar search overlapped access at " + size.Item3);
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = File.Create(Path.Combine(folder, "home-" + size.Item3 + ".png")); encoder.Save(output);
            results.Add($"requested={size.Item1}x{size.Item2}; actual={window.ActualWidth}x{window.ActualHeight}; search={window.SearchBox.ActualWidth}; hero={window.HomeHero.ActualWidth}; screenshot=home-{size.Item3}.png");
        }

        var vm = (MainViewModel)window.DataContext;
        // The five shelf titles must appear in exactly this order.
        if (!vm.HomeShelves.Select(x => x.Title).SequenceEqual(["Continuar assistindo", "TV ao Vivo", "Filmes", "Séries", "Favoritos"])) throw new InvalidOperationException("Home shelf order/content incorrect");
        window.Width = 1366; window.Height = 768;
        await Task.Delay(100);
        window.UpdateLayout();
        window.HomeDashboard.ScrollToEnd();
        await Task.Delay(100);
        window.UpdateLayout();
        // A positive offset after ScrollToEnd shows that the dashboard content is taller than the
        // 1366×768 viewport.
        if (window.HomeDashboard.VerticalOffset <= 0) throw new InvalidOperationException("Home could not scroll to favourites");
        window.SearchBox.Text = "Horizonte 41";
        // The wait lets the text binding and any deferred filtering reach the view model before
        // Search and Items are checked.
        await Task.Delay(300);
        if (vm.Search != "Horizonte 41" || vm.Items.All(x => x.Id != "film-0")) throw new InvalidOperationException("Home search regression");
        window.SearchBox.Text = "";
        await Task.Delay(300);
        vm.Filter("TV ao vivo");
        if (vm.Items.Any(x => x.Kind != ContentKind.Live)) throw new InvalidOperationException("Sidebar channel navigation regression");
        vm.Filter("Todos");
        results.Add("PASS: shell sizing, no topbar/hero overflow, five home shelves, scroll to favourites, search and sidebar navigation. Logical compact dimensions approximate reduced workspace at elevated DPI; no OS DPI setting was changed.");
        File.WriteAllLines(Path.Combine(folder, "home-layout.txt"), results);
        window.Close();
    }
}

/// <summary>
/// Maps only the boolean true to Collapsed; false, null and any non-boolean value give Visible.
/// ConvertBack throws, so only one-way bindings can use it.
/// </summary>
public sealed class InverseVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
