/*
 * Builds a fictitious movie catalog on top of the folder that HomePreview prepares, and either
 * opens it in a MainWindow for manual viewing or runs an automated layout and behaviour check.
 * Prepare rewrites the cached "home-design:catalog" entry into 72 movies and seeds a watch state,
 * so both Show and CheckAsync call it before constructing MainWindow. CheckAsync writes a
 * synthetic Y4M video, points the first film at it, resizes the window through five sizes and
 * saves a PNG of each. It then exercises scrolling, sorting, category, search, empty state,
 * clearing, progress, details and play, throwing InvalidOperationException at the first failed
 * check and writing a summary file only when all pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

static class MoviePreview
{
    static string Prepare(string folder)
    {
        // The returned home path is what MainWindow and Storage are built from, so the catalog
        // rewritten below is the one the window will read.
        var home = HomePreview.Prepare(folder);
        var storage = new Storage(home, new DpapiProtector());
        var catalogKey = "home-design:catalog";
        var films = storage.Cached<List<MediaItem>>(catalogKey, true)!
            .Where(x => x.Kind == ContentKind.Movie).ToArray();
        // Cycles the cached movies into 72 entries with unique ids; from index 18 a copy number is
        // appended (i=18 gives " · 2", i=71 gives 71/18+1 = " · 4"), and entry 17 gets empty
        // artwork. If the cache holds no movies, films.Length is 0 and the modulo throws
        // DivideByZeroException.
        var reusable=Enumerable.Range(0,72).Select(i=>films[i%films.Length] with{
            Id=$"movie-preview-{i}",Name=films[i%films.Length].Name+(i>=18?$" · {i/18+1}":""),
            ArtworkUrl=i==17?"":films[i%films.Length].ArtworkUrl}).ToArray();
        storage.Cache(catalogKey, reusable, TimeSpan.FromDays(1));
        // 90,000 of 360,000 is a quarter, which matches the progress value of 25 that CheckAsync
        // expects on the first card.
        storage.SaveWatch(new WatchState("home-design",reusable[0].Id,true,90_000,360_000,DateTimeOffset.UtcNow));
        return home;
    }

    internal static void Show(string folder)
    {
        var window=new MainWindow(Prepare(folder),false){Title="Área41 Connecta · Filmes (prévia fictícia)",Width=1920,
            Height=1080,Left=0,Top=0};
        // F8 switches to 1366x768 and F9 back to 1920x1080; the state is set to Normal first so a
        // maximized window actually takes the new size.
        window.PreviewKeyDown+=(_,e)=>{if(e.Key is System.Windows.Input.Key.F8 or System.Windows.Input.Key.F9){
            window.WindowState=System.Windows.WindowState.Normal;window.Width=e.Key==System.Windows.Input.Key.F8?1366:1920;
            window.Height=e.Key==System.Windows.Input.Key.F8?768:1080;e.Handled=true;}};
        Application.Current.MainWindow=window;window.Show();
        ((MainViewModel)window.DataContext).Filter("Filmes");
        Application.Current.ShutdownMode=ShutdownMode.OnLastWindowClose;
    }

    /// <summary>
    /// Depth-first walk of the visual tree below root, yielding every descendant of type T,
    /// including ones nested inside other matches; only elements currently in the visual tree are
    /// found.
    /// </summary>
    static IEnumerable<T> Children<T>(System.Windows.DependencyObject root)
        where T:System.Windows.DependencyObject
    {
        for(var i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);i++)
        {var child=System.Windows.Media.VisualTreeHelper.GetChild(root,i);
            if(child is T typed)yield return typed;
            foreach(var nested in Children<T>(child))yield return nested;}
    }

    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);var home=Prepare(folder);
        var storage=new Storage(home,new DpapiProtector());var video=Path.Combine(home,"movie-test.y4m");
        using(var f=File.Create(video))
        {
            // Y4M header for 160x90 frames at 5 fps; the 60 frames written below last 12 seconds.
            f.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W160 H90 F5:1 Ip A1:1 C420jpeg\n"));
            for(var i=0;i<60;i++){f.Write("FRAME\n"u8);
                // Luma plane is 160*90 = 14,400 bytes; each 4:2:0 chroma plane is 80x45 = 3,600
                // bytes, written as 40*90.
                f.Write(Enumerable.Repeat((byte)60,160*90).ToArray());
                f.Write(Enumerable.Repeat((byte)100,40*90).ToArray());
                f.Write(Enumerable.Repeat((byte)180,40*90).ToArray());}
        }
        var films=storage.Cached<List<MediaItem>>("home-design:catalog",true)!;
        // Index 0 is movie-preview-0 from Prepare, so that film now plays the local synthetic
        // file; the list is cached again before the window reads it.
        films[0]=films[0] with{Url=new Uri(video).AbsoluteUri};storage.Cache("home-design:catalog",films,TimeSpan.FromDays(1));
        var window=new MainWindow(home,false);window.Show();
        var vm=(MainViewModel)window.DataContext;vm.Filter("Filmes");
        var results=new List<string>();
        foreach(var size in new[]{
            (1920d,1080d),(1366d,768d),(2560d,1440d),(1093d,614d),(960d,540d)})
        {
            window.Width=size.Item1;window.Height=size.Item2;
            // The delay plus UpdateLayout lets measure and arrange finish so the ActualWidth and
            // ActualHeight values read below are current.
            await Task.Delay(300);window.UpdateLayout();
            var cards=Children<MovieCard>(window.CatalogList).ToArray();
            // Requires at least one card, none narrower than 130, and the rows together holding
            // all 72 films.
            if(cards.Length==0||cards.Any(x=>x.ActualWidth<130)||vm.CatalogRows.Sum(x=>x.Titles.Count)!=72)
                throw new InvalidOperationException("Movie grid missing/clipped at "+size);
            // Maps each card's top-right corner into the list's coordinates; a right edge more
            // than one pixel past the list width counts as overflow.
            foreach(var card in cards)if(card.TransformToAncestor(window.CatalogList)
                .Transform(new Point(card.ActualWidth,0)).X>window.CatalogList.ActualWidth+1)
                throw new InvalidOperationException("Movie row overflow at "+size);
            if(window.CatalogList.ActualHeight<170||window.CategorySelector.ActualWidth<300||
                window.MovieSortSelector.ActualHeight<25)
                throw new InvalidOperationException("Movie filters/viewport clipped at "+size);
            // Renders at 96 dpi with the actual size truncated to whole pixels.
            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth,
                (int)window.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using(var f=File.Create(Path.Combine(folder,$"movies-{size.Item1}.png")))encoder.Save(f);
            results.Add($"requested={size}; actual={window.ActualWidth}x{window.ActualHeight}; cards={cards.Length}; columns={vm.CatalogRows[0].Titles.Count}; cardWidth={cards[0].ActualWidth}; viewport={window.CatalogList.ActualWidth}x{window.CatalogList.ActualHeight}");
        }
        window.Width=1366;window.Height=768;await Task.Delay(150);window.UpdateLayout();
        var scroll=MainWindow.VisualChild<ScrollViewer>(window.CatalogList);
        scroll.ScrollToBottom();await Task.Delay(200);window.UpdateLayout();
        // A positive offset proves the list scrolled, and movie-preview-71 is the last of the 72
        // entries.
        if(scroll.VerticalOffset<=0||!Children<MovieCard>(window.CatalogList)
            .Any(x=>x.Content is MediaItem{Id:"movie-preview-71"}))
            throw new InvalidOperationException("Continuous scroll omitted final film");
        vm.MovieSort="Título: A–Z";
        // Each sort is compared against the view model's own names reordered with the current
        // culture, ignoring case.
        if(!vm.Items.Select(x=>x.Name).SequenceEqual(vm.Items.Select(x=>x.Name).OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException("A-Z movie sort failed");
        vm.MovieSort="Título: Z–A";
        if(!vm.Items.Select(x=>x.Name).SequenceEqual(vm.Items.Select(x=>x.Name).OrderByDescending(x=>x,StringComparer.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException("Z-A movie sort failed");
        vm.SelectedCategory="Drama";
        if(vm.Items.Count==0||vm.Items.Any(x=>x.Group!="Drama"))
            throw new InvalidOperationException("Movie category failed");
        // The Drama category is still selected, so this checks search and category together; the
        // wait gives the view model time to take up the typed text.
        window.SearchBox.Text="farol";await Task.Delay(350);
        if(vm.Search!="farol"||vm.Items.Count==0||vm.Items.Any(
            x=>!x.Name.Contains("farol",StringComparison.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException("Combined movie search/category failed");
        // The first character's rectangle must exist and sit within the box's height.
        var glyph=window.SearchBox.GetRectFromCharacterIndex(0);
        if(glyph.IsEmpty||glyph.Bottom>window.SearchBox.ActualHeight)
            throw new InvalidOperationException("Movie search glyph clipped");
        window.SearchBox.Text="sem-correspondencia";await Task.Delay(350);
        if(vm.HasCatalogItems||vm.EmptyTitle!="Nenhum resultado")
            throw new InvalidOperationException("Movie empty state failed");
        // The click is raised directly, and all filters must return to their defaults with the
        // full 72 films.
        window.AllCategoriesButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(100);
        if(vm.Search!=""||vm.SelectedCategory!="Todas as categorias"||vm.MovieSort!="Ordem da fonte"||vm.Items.Count!=72)
            throw new InvalidOperationException("Clear movie filters failed");
        vm.SelectedItem=vm.Items[0];window.UpdateLayout();
        var first=Children<MovieCard>(window.CatalogList).First(x=>x.Content is MediaItem{Id:"movie-preview-0"});
        var progress=Children<System.Windows.Controls.ProgressBar>(first).Single();
        // The value 25 comes from the watch state seeded in Prepare.
        if(progress.Value!=25||progress.Visibility!=Visibility.Visible)
            throw new InvalidOperationException("Movie progress missing");
        var detailsButton=Children<System.Windows.Controls.Button>(first)
            .Single(x=>x.CommandParameter as string=="details");
        var detailsVerified=false;
        // The check after the click only passes if the click handler keeps a dispatcher loop
        // running, as a modal window does, while this queued callback finds the details window,
        // records the result and closes it; if no window appears, detailsVerified stays false.
        window.Dispatcher.BeginInvoke(new Action(async()=>{
            await Task.Delay(150);
            if(Application.Current.Windows.OfType<DetailsWindow>().SingleOrDefault() is not{} details)return;
            detailsVerified=vm.SelectedItem?.Id=="movie-preview-0"&&
                !string.IsNullOrEmpty(details.SynopsisText);
            details.Close();
        }));
        detailsButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if(!detailsVerified)throw new InvalidOperationException("Movie details action selected wrong title");
        // Zeroes the saved progress of the first film before it is played.
        storage.SaveWatch(new WatchState("home-design","movie-preview-0",true,0,0,DateTimeOffset.UtcNow));
        var playButton=Children<System.Windows.Controls.Button>(first)
            .Single(x=>x.CommandParameter as string=="play");
        playButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Polls up to 50 times at 100 ms, about five seconds, until playback is active and the
        // native player reports a video output.
        for(var i=0;i<50&&(!vm.IsPlaybackActive||vm.Player.Native.VoutCount==0U);i++)await Task.Delay(100);
        if(!vm.IsPlaybackActive||!vm.Player.Native.IsPlaying||vm.SelectionTitle!="Horizonte 41"
            || vm.Player.Native.VoutCount==0U)
            throw new InvalidOperationException("Movie card play action failed");
        // Stopping must bring back the catalog with the movies page still active.
        vm.Stop();await Task.Delay(150);window.UpdateLayout();
        if(window.Catalog.Visibility!=Visibility.Visible||!vm.IsMoviesPage)
            throw new InvalidOperationException("Stop did not restore movie grid");
        vm.Filter("Séries");window.UpdateLayout();
        // No MovieCard may remain once the series filter is applied.
        if(Children<MovieCard>(window.CatalogList).Any())
            throw new InvalidOperationException("Movie template leaked to series");
        results.Add("PASS: continuous 72-film grid, responsive rows, last film reachable, source/A-Z/Z-A order, category+typed search, visible glyph, empty/clear filters, 25% progress, details/play buttons use their film, native synthetic video and return to grid; series unchanged. No real source/content or network request.");
        // The summary is written only after every check has passed.
        File.WriteAllLines(Path.Combine(folder,"movies-layout.txt"),results);window.Close();
    }
}
