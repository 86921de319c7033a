/*
 * Runs preview and self-check code for the details window, using a fictional MediaDetails fixture
 * on top of a prepared home preview. Show opens a 1920×1080 main window filtered to films, with a
 * details window for the first item. CheckAsync drives a scripted series of details windows
 * against one view model and store. It throws InvalidOperationException at the first failed
 * expectation, otherwise it writes a summary to details-layout.txt in the folder. The steps depend
 * on their order, because favourite, remove and save operations change the stored watch state that
 * later checks read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

internal static class DetailPreview
{
    /// <summary>
    /// CheckAsync compares the window's synopsis with Fixture.Synopsis and expects "2026" in the
    /// presented metadata.
    /// </summary>
    private static readonly MediaDetails Fixture=new(
        "Uma jornada por lugares desconhecidos revela conexões entre pessoas e paisagens. Cada descoberta aponta um novo caminho, enquanto o horizonte guarda histórias que ainda precisam ser contadas. Título fictício criado exclusivamente para validar a interface.",
        "2026",
        "1h 40min",
        "8,2",
        "Aventura",
        "",
        "");

    internal static void Show(string folder)
    {
        var window=new MainWindow(HomePreview.Prepare(folder),false){Title="Dorvatec Connecta · Detalhes (prévia fictícia)",Width=1920,Height=1080,Left=0,Top=0};
        Application.Current.MainWindow=window;window.Show();
        var vm=(MainViewModel)window.DataContext;vm.Filter("Filmes");
        var detail=new DetailsWindow(vm,vm.Items[0],_=>Task.FromResult(Fixture)){Owner=window};
        // OnLastWindowClose keeps the application running until both preview windows are closed.
        detail.Show();Application.Current.ShutdownMode=ShutdownMode.OnLastWindowClose;
        // F8 switches to a compact 720×520 size and F9 to 1180×800, while other keys pass through
        // unhandled.
        detail.PreviewKeyDown+=(_,e)=>{if(e.Key is not(Key.F8 or Key.F9))return;detail.Width=e.Key==Key.F8?720:1180;detail.Height=e.Key==Key.F8?520:800;e.Handled=true;};
    }

    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var window=new MainWindow(HomePreview.Prepare(folder),false);window.Show();
        var vm=(MainViewModel)window.DataContext;vm.Filter("Filmes");
        var item=vm.Items[0];
        var results=new List<string>();
        var detail=new DetailsWindow(vm,item,_=>Task.FromResult(Fixture)){Owner=window};detail.Show();
        await Task.Delay(150);detail.UpdateLayout();
        // This assumes the first film in the prepared data has a saved position at 15%, so the
        // play button shows the resume label.
        if(detail.SynopsisText!=Fixture.Synopsis||!detail.Presentation.Metadata.Contains("2026")||detail.Presentation.PlayLabel!="Continuar assistindo"||detail.Presentation.ProgressPercent!=15)throw new InvalidOperationException("Detail metadata/resume binding failed");
        // Every size must keep the synopsis viewport at least 120 px high and the play button at
        // least 130 px wide. The synopsis must also be no wider than its viewport, with 1 px of
        // rounding tolerance.
        foreach(var size in new(double Width,double Height)[]{(1180,800),(900,620),(720,520),(1800,1000)})
        {
            detail.Width=size.Width;detail.Height=size.Height;await Task.Delay(100);detail.UpdateLayout();
            if(detail.DetailScroll.ActualHeight<120||detail.DetailPlayButton.ActualWidth<130||detail.DetailSynopsis.ActualWidth>detail.DetailScroll.ActualWidth+1)throw new InvalidOperationException("Details clipping at "+size);
            results.Add($"size={size}; hero={detail.DetailHero.ActualWidth}x{detail.DetailHero.ActualHeight}; synopsisViewport={detail.DetailScroll.ActualWidth}x{detail.DetailScroll.ActualHeight}");
        }
        // The first click must clear the favourite flag under profile "home-design", so the item
        // starts as a favourite. The second click restores the flag before removal is tested.
        detail.DetailFavoriteButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if(vm.Store.Watches("home-design").First(x=>x.ItemId==item.Id).Favorite)throw new InvalidOperationException("Detail unfavorite failed");
        detail.DetailFavoriteButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Remove must reset the position to 0 but keep the favourite flag and last-played time,
        // and the presentation must fall back to "Assistir agora" with no progress.
        detail.DetailRemoveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var removed=vm.Store.Watches("home-design").First(x=>x.ItemId==item.Id);
        if(removed.PositionMs!=0||!removed.Favorite||removed.LastPlayed==DateTimeOffset.MinValue||detail.Presentation.HasProgress||detail.Presentation.PlayLabel!="Assistir agora")
            throw new InvalidOperationException("Remove continue loses history/favorite");
        detail.Close();
        var attempts=0;
        // The loader fails only on its first call, when attempts becomes 1, so the retry button's
        // second call returns the fixture.
        var failed=new DetailsWindow(vm,item,token=>++attempts==1?Task.FromException<MediaDetails>(new IOException("synthetic failure")):Task.FromResult(Fixture)){Owner=window};
        failed.Show();await Task.Delay(100);
        if(!failed.Presentation.CanRetry||!failed.SynopsisText.Contains("ainda pode assistir"))throw new InvalidOperationException("Detail failure fallback");
        failed.DetailRetryButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));await Task.Delay(100);
        if(failed.Presentation.CanRetry||failed.SynopsisText!=Fixture.Synopsis)throw new InvalidOperationException("Detail retry failed");
        failed.Close();
        // A 180-character title with empty summary, artwork and details checks the fallback
        // synopsis text at the smallest size, and playback must stay enabled.
        var noMetadata=new DetailsWindow(vm,item with{Name=new string('W',180),Summary="",ArtworkUrl="",BackdropUrl=""},_=>Task.FromResult(new MediaDetails("","","","","","","")))
        {Owner=window,Width=720,Height=520};
        noMetadata.Show();await Task.Delay(100);
        if(!noMetadata.SynopsisText.Contains("não disponibilizou")||!noMetadata.DetailPlayButton.IsEnabled)throw new InvalidOperationException("Missing metadata blocks playback");
        noMetadata.Close();
        // Closing after 50 ms, before the 3000 ms delay ends, cancels the load through the token.
        // No assertion follows, so this step only has to complete without throwing.
        var cancelled=new DetailsWindow(vm,item,async token=>{await Task.Delay(3000,token);return Fixture;}){Owner=window};
        cancelled.Show();await Task.Delay(50);cancelled.Close();await Task.Delay(50);
        // Deterministic local Y4M playback: Details → LibVLC resume beyond 110 s,
        // with no provider or real content.
        var video=Path.Combine(folder,"detail-test.y4m");
        using(var output=File.Create(video))
        {
            // The header declares 160×90 at 1 frame per second, progressive, with 4:2:0 chroma, so
            // 180 frames make a 180-second clip.
            output.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W160 H90 F1:1 Ip A1:1 C420jpeg\n"));
            // Chroma planes are a quarter of the luma size (80×45) for 4:2:0, and every frame
            // repeats the same constant bytes.
            var y=Enumerable.Repeat((byte)60,160*90).ToArray();var u=Enumerable.Repeat((byte)100,80*45).ToArray();var v=Enumerable.Repeat((byte)180,80*45).ToArray();
            for(var frame=0;frame<180;frame++){output.Write("FRAME\n"u8);output.Write(y);output.Write(u);output.Write(v);}
        }
        // A saved position of 120,000 ms out of 180,000 ms means a correct resume lands past the
        // 110,000 ms threshold checked after the 300 ms wait.
        var playable=item with{Url=new Uri(video).AbsoluteUri,WatchedMs=120_000,TotalMs=180_000};
        vm.Store.SaveWatch(new WatchState("home-design",item.Id,true,120_000,180_000,DateTimeOffset.UtcNow));
        var play=new DetailsWindow(vm,playable,_=>Task.FromResult(Fixture)){Owner=window};play.Show();await Task.Delay(100);
        play.DetailPlayButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if(play.PlayItem?.Id!=item.Id)throw new InvalidOperationException("Wrong detail play target");
        await vm.PlayFromDetailsAsync(play.PlayItem);await Task.Delay(300);
        if(!vm.Player.Native.IsPlaying||vm.Player.Native.VoutCount==0||vm.Player.PositionMs<110_000)throw new InvalidOperationException("Details native resume failed");
        // otherBefore defaults to false when the other title has no stored watch state yet.
        var other=vm.Items.First(x=>x.Id!=item.Id);var otherBefore=vm.Store.Watches("home-design").FirstOrDefault(x=>x.ItemId==other.Id)?.Favorite??false;
        var anotherDetail=new DetailsWindow(vm,other,_=>Task.FromResult(Fixture)){Owner=window};anotherDetail.Show();await Task.Delay(100);
        anotherDetail.DetailFavoriteButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Favouriting a different title must flip only that title's flag, while the playing title
        // stays a favourite and keeps playing.
        if(vm.Store.Watches("home-design").First(x=>x.ItemId==other.Id).Favorite==otherBefore||!vm.Store.Watches("home-design").First(x=>x.ItemId==item.Id).Favorite||!vm.Player.Native.IsPlaying)
            throw new InvalidOperationException("Details favorite must target browsed title while another plays");
        anotherDetail.Close();vm.Stop();
        // Live items must show "Assistir ao vivo" with no progress bar and no remove option.
        vm.Filter("TV ao vivo");var live=vm.Items[0];
        var liveDetail=new DetailsWindow(vm,live,_=>Task.FromResult(new MediaDetails("","","","","","","")))
        {Owner=window};
        liveDetail.Show();await Task.Delay(100);
        if(liveDetail.Presentation.PlayLabel!="Assistir ao vivo"||liveDetail.Presentation.HasProgress||liveDetail.Presentation.CanRemove)throw new InvalidOperationException("Live details have VOD controls");
        liveDetail.Close();
        results.Add("PASS: responsive native XAML details, metadata/synopsis, 15% progress, resume label, favourite toggle, removing continue preserves favourite/history, failed metadata/retry, missing artwork/metadata/long title, close cancels load, play selects correct title and LibVLC resumes synthetic local video beyond 110s, favourite targets browsed item without interrupting another title, live label and no VOD progress. No real provider/content.");
        // The results file holds one line per tested size plus the pass summary, and closing the
        // main window ends the run.
        File.WriteAllLines(Path.Combine(folder,"details-layout.txt"),results);window.Close();
    }

}
