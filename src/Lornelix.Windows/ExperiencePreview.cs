/*
 * Builds a local preview fixture and drives the Windows client through scripted checks. Prepare
 * adds a generated Y4M test clip to the HomePreview data, points cached non-series catalogue items
 * at it and seeds a watch position. ShowAsync and CheckAsync both build their windows on that
 * prepared data. CheckAsync exercises playback, navigation, daily catalogue refresh and login,
 * throwing InvalidOperationException at the first failed assertion, and writes PASS lines to a
 * text file. CheckPublicFeedsAsync runs separately against the default guide sources and writes a
 * per-source report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lornelix.Core;
using Lornelix.Infrastructure;
using System.Linq;

namespace Lornelix.Windows;

internal static class ExperiencePreview
{
    /// <summary>
    /// Each enabled source gets two refreshes. The first uses broadcaster-named probe items to
    /// fetch the channel directory. The second reuses up to 30 returned channels, with each
    /// channel's Id placed in the item, to count programmes matched by identifier rather than by
    /// name.
    /// </summary>
    internal static async Task CheckPublicFeedsAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        // Uses its own subfolder, so guide data cached by this check is kept apart from the
        // preview fixture in the same folder.
        var storage = new Storage(Path.Combine(folder, "isolated-feed-check"), new DpapiProtector());
        // The 50-second timeout applies to each request; decompression is enabled so compressed
        // guide files are inflated by the handler.
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler{AutomaticDecompression=System.Net.DecompressionMethods.All}){Timeout=TimeSpan.FromSeconds(50)};
        var service = new MultiEpgService(http, storage, new SafeLog(folder));
        // Public service identity is a local anchor, not a stream or channel ID.
        var items=new[]{"Globo","SBT","Band","Record","TV Brasil"}.Select((name,i)=>new MediaItem("probe-"+i,name,ContentKind.Live,"","","","mp4","","","","")).ToArray();
        var report=new List<string>();
        foreach(var source in MultiEpgService.Defaults)
        {
            // Disabled defaults are reported but never contacted.
            if(!source.Enabled){report.Add(source.Name+": disabled by default; no request performed.");continue;}
            // The preferences list only the current source, so failures and matches in the result
            // belong to that source alone.
            var result=await service.RefreshAsync("feed-check",items,new EpgPreferences(true,"BR",0,new[]{source},null),true,CancellationToken.None);
            // A service name is not a broadcast identity. Prove identifier matching with a public sample from each feed.
            var exact=result.Channels.Take(30).Select((channel,i)=>new MediaItem("exact-"+i,channel.Name,ContentKind.Live,"","",channel.Id,"mp4","","","","")).ToArray();
            var exactResult=await service.RefreshAsync("exact-check",exact,new EpgPreferences(true,"BR",0,new[]{source},null),true,CancellationToken.None);
            // The current count keeps entries with Start <= now < End. For example, a 10:00–11:00
            // programme counts at 10:59 but not at 11:00. The clock is read again for each entry.
            report.Add($"{source.Name}: source failures={exactResult.FailedSources}; channel directory={exactResult.Channels.Count}; programmes matched to exact IDs sample={exactResult.Entries.Count}; current={exactResult.Entries.Count(x=>x.Start<=DateTimeOffset.UtcNow&&x.End>DateTimeOffset.UtcNow)}");
            report.Add("Names sample: "+string.Join(" | ",result.Channels.Take(4).Select(x=>x.Name)));
        }
        report.Add("Public XMLTV only; no stream, playlist, credentials or private user data. Sample match does not establish coverage or redistribution permission.");
        // Overwrites any earlier report in the folder.
        File.WriteAllLines(Path.Combine(folder,"public-feeds.txt"),report);
    }

    /// <summary>
    /// Returns the HomePreview data folder after adding the clip, rewriting the cached catalogue
    /// and saving a watch position. The windows read all three, so this must run before they are
    /// created.
    /// </summary>
    internal static string Prepare(string folder)
    {
        var data = HomePreview.Prepare(folder);
        var video = Path.Combine(data, "experience.y4m");
        // ~2-minute deterministic local test pattern: proves native surface playback without network/private media.
        using (var stream = File.Create(video))
        {
            // The header declares 160x90 frames at 5 fps, progressive, with square pixels and
            // 4:2:0 chroma. 600 frames at 5 fps give 120 s, matching the 120_000 ms duration saved
            // below.
            stream.Write("YUV4MPEG2 W160 H90 F5:1 Ip A1:1 C420jpeg\n"u8);
            for (int frame = 0; frame < 600; frame++)
            {
                stream.Write("FRAME\n"u8);
                // The luma plane is 160*90 = 14,400 bytes. Its value 40 + frame % 90 ramps from 40
                // to 129 and repeats every 90 frames (18 s), so visible change shows that playback
                // is advancing.
                stream.Write(Enumerable.Repeat((byte)(40 + frame % 90), 160*90).ToArray());
                // Each chroma plane is half size in both directions, 80*45 = 3,600 bytes, with
                // constant values. Every frame therefore carries 14,400 + 2*3,600 = 21,600 bytes
                // after its FRAME marker.
                stream.Write(Enumerable.Repeat((byte)100, 80*45).ToArray());
                stream.Write(Enumerable.Repeat((byte)180, 80*45).ToArray());
            }
        }
        var storage = new Storage(data, new DpapiProtector());
        // The null-forgiving operator assumes HomePreview cached this key; if it did not, Select
        // throws. Series entries keep their URLs, and every other kind is redirected to the local
        // clip's file URI.
        var cached = storage.Cached<List<MediaItem>>("home-design:catalog", true)!.Select(x => x.Kind == ContentKind.Series ? x : x with { Url = new Uri(video).AbsoluteUri }).ToList();
        storage.Cache("home-design:catalog", cached, TimeSpan.FromDays(1));
        // Saves 25 s of 120 s watched for film-0. CheckAsync later looks for this item's Continue
        // play button.
        storage.SaveWatch(new WatchState("home-design", "film-0", true, 25_000, 120_000, DateTimeOffset.UtcNow));
        return data;
    }

    internal static async Task ShowAsync(string folder,bool login)
    {
        var data=Prepare(folder);
        // The login path shows only the login window and returns. Shutting down on the last window
        // close keeps the application alive while it is open.
        if(login){var window=new LoginWindow(data){Title="Área41 Connecta · Entrada (prévia fictícia)"};Application.Current.MainWindow=window;window.Show();Application.Current.ShutdownMode=ShutdownMode.OnLastWindowClose;return;}
        var main=new MainWindow(data,false){Title="Área41 Connecta · Navegação (prévia fictícia)",Width=1600,Height=900};
        Application.Current.MainWindow=main;main.Show();Application.Current.ShutdownMode=ShutdownMode.OnLastWindowClose;
        var vm=(MainViewModel)main.DataContext;
        // First throws if the prepared catalogue has no film-0.
        vm.SelectedItem=vm.Items.First(x=>x.Id=="film-0");
        await vm.PlaySelectedAsync();
        // A simulated click on the return button leaves playback running in the browsing layout
        // that CheckAsync verifies.
        main.ReturnCatalogButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>
    /// A lazy, depth-first, pre-order walk of the visual tree. Elements without applied templates
    /// have no visual children yet, which is why callers update layout before searching.
    /// </summary>
    internal static IEnumerable<T> Widgets<T>(DependencyObject root)where T:DependencyObject
    {
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)
        {
            var child=VisualTreeHelper.GetChild(root,i);
            if(child is T typed)yield return typed;
            foreach(var nested in Widgets<T>(child))yield return nested;
        }
    }

    internal static async Task CheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var data=Prepare(folder);var results=new List<string>();
        var main=new MainWindow(data,false){Width=1366,Height=768};main.Show();
        var vm=(MainViewModel)main.DataContext;
        // The delay and layout pass let the home dashboard build its visual children before
        // Widgets searches them.
        await Task.Delay(150);main.UpdateLayout();
        // Cartaz mais recente sempre em movimento horizontal: a troca não administra nem interfere na seleção.
        foreach(var kind in new[]{ContentKind.Movie,ContentKind.Series,ContentKind.Live})
            if(!Widgets<Button>(main.HomeDashboard).Any(x=>x.IsVisible&&x.CommandParameter as string=="play"&&x.Tag is MediaItem i&&i.Kind==kind))
                throw new InvalidOperationException("Home play button missing for "+kind);
        // If no featured item exists, reading Id here throws a NullReferenceException before any
        // assertion runs.
        var featured=vm.FeaturedItem.Id;var selected=vm.SelectedItem;
        // Rotating forward must change the hero but leave the selected item untouched; rotating
        // back must restore the original hero.
        vm.RotateFeatured(1);
        if(vm.FeaturedItem?.Id==featured||vm.SelectedItem!=selected)
            throw new InvalidOperationException("Hero rotation affected selection or did not advance");
        vm.RotateFeatured(-1);
        if(vm.FeaturedItem?.Id!=featured)throw new InvalidOperationException("Hero previous failed");
        // Requires six guide sources enabled by default.
        if(main.Icon==null||!vm.GuidePreferences.Enabled||vm.GuidePreferences.Sources?.Length!=6)throw new InvalidOperationException("Official icon or automatic EPG defaults missing");
        (Widgets<Button>(main.HomeDashboard).FirstOrDefault(x=>x.CommandParameter as string=="play"&&x.Tag is MediaItem i&&i.Id=="film-0")??throw new InvalidOperationException("Continue play button missing"))
            .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Polls for up to 50 × 100 ms = 5 s for native playback to start.
        for(int i=0;i<50&&!vm.Player.Native.IsPlaying;i++)await Task.Delay(100);
        if(!vm.IsPlaybackActive || !vm.Player.Native.IsPlaying)throw new InvalidOperationException("Continue play did not start local media");
        // Reads the position only so that a throwing getter during playback fails the check.
        _ = vm.Player.PositionMs;
        // Native overlay cannot resize synchronously with mini geometry; selecting content returns to a committed layout.
        main.ReturnCatalogButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(300);main.UpdateLayout();
        // The mini layout must keep the player panel at most 361 px wide and the hero row at most
        // 220 px high while playback continues.
        if(!vm.IsBrowsingPlayback||!vm.IsHome||main.Catalog.Visibility!= System.Windows.Visibility.Visible||main.PlayerPanel.ActualWidth>361||main.HeroRow.ActualHeight>220||!vm.Player.Native.IsPlaying)throw new InvalidOperationException("Mini player/navigation layout failed");
        // Allows 4 px of slack for the separate overlay window; with no overlay window this check
        // is skipped.
        var overlay=Window.GetWindow(main.VideoInputSurface);if(overlay!=null&&(overlay.ActualWidth>main.PlayerPanel.ActualWidth+4||overlay.ActualHeight>main.HeroRow.ActualHeight+4))throw new InvalidOperationException("Native overlay still covers catalogue");
        // Both catalogue/grid selections remain usable while mini playback is active.
        vm.Browse("Filmes");await Task.Delay(100);main.UpdateLayout();
        // Picks a movie other than film-0 so that a successful selection is visible as a change.
        var movies=Widgets<ListBox>(main.CatalogList).First(x=>x.Items.OfType<MediaItem>().Any());var movie=movies.Items.OfType<MediaItem>().First(x=>x.Id!="film-0");movies.SelectedItem=movie;
        if(vm.SelectedItem?.Id!=movie.Id)throw new InvalidOperationException("Catalogue selection after return failed");
        vm.Browse("Séries");await Task.Delay(50);main.UpdateLayout();
        var series=Widgets<ListBox>(main.CatalogList).First(x=>x.Items.OfType<MediaItem>().Any());series.SelectedIndex=0;
        if(vm.SelectedItem?.Kind!=ContentKind.Series)throw new InvalidOperationException("Series selection after return failed");
        vm.Browse("TV ao vivo");await Task.Delay(50);main.UpdateLayout();
        // In the live browser the player panel must be at least 500 px wide, not the mini size.
        if(main.ChannelBrowser.Visibility!= System.Windows.Visibility.Visible||main.PlayerPanel.ActualWidth<500)throw new InvalidOperationException("Live browser collapsed into mini panel");
        await vm.SwitchChannelAsync(vm.LiveChannels[0]);
        main.ReturnCatalogButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Task.Delay(250);main.UpdateLayout();
        // Browsing-only must not stop/unload/hide playback.
        if(!vm.IsHome||main.ChannelBrowser.Visibility!= System.Windows.Visibility.Collapsed||!vm.Player.Native.IsPlaying)throw new InvalidOperationException("Live browse without stop failed");
        // Toggles fullscreen twice, so the window ends in its original mode before Stop.
        main.ToggleFullscreen();await Task.Delay(100);
        if(vm.IsBrowsingPlayback||main.Catalog.Visibility!= System.Windows.Visibility.Collapsed)throw new InvalidOperationException("Mini fullscreen expansion failed");
        main.ToggleFullscreen();
        vm.Stop();await Task.Delay(150);main.UpdateLayout();
        // After Stop, the video element must be removed from its host and the overlay hidden.
        if(main.VideoHost.Children.Contains(main.Video)||(overlay?.IsVisible??false))throw new InvalidOperationException("Idle native video overlay intercepts catalogue");
        vm.Filter("Continuar");await Task.Delay(100);main.UpdateLayout();
        if(!Widgets<Button>(main.CatalogList).Any(x=>x.CommandParameter as string=="play"))throw new InvalidOperationException("Continue catalogue play button absent");
        var sources=new EpgSourcesWindow(vm){Owner=main};sources.Show();
        sources.CountryBox.Text="BR,US,UK";sources.OffsetBox.Text="60";sources.EnableSources.IsChecked=true;
        var preferences=sources.ReadOptions();if(preferences.Sources?.Length!=6||preferences.OffsetMinutes!=60)throw new InvalidOperationException("Guide configuration failed");
        // Only an ArgumentException is swallowed. If ReadOptions accepts "Brasil", the
        // InvalidOperationException thrown next escapes the catch.
        sources.CountryBox.Text="Brasil";try{sources.ReadOptions();throw new InvalidOperationException("Invalid countries allowed");}catch(ArgumentException){}
        sources.Close();
        results.Add("PASS: native local video, visible one-click Continue play, mini player retains playback, native overlay fits mini bounds, movie/series selections after return, live channel switch and return, fullscreen expands/restores, stopped host unloaded and overlay hidden, Continue catalogue play, EPG preferences validation. No provider/network request.");main.Close();

        // 24-hour distribution refresh with a local playlist file; proves no premature repeat while native video keeps playing.
        var dailyData=Path.Combine(folder,"daily-fixture");var dailyStore=new Storage(dailyData,new DpapiProtector());
        // The playlist reuses the clip generated in the preview data folder.
        var localList=Path.Combine(dailyData,"daily.m3u");var localVideo=new Uri(Path.Combine(data,"experience.y4m")).AbsoluteUri;
        File.WriteAllText(localList,"#EXTM3U\n#EXTINF:-1,Canal atualizado\n"+localVideo+"\n");
        var dailyProfile=new AccessProfile("daily","Atualização local",SourceKind.Playlist,localList,"","","");
        dailyStore.SaveProfile(dailyProfile);dailyStore.Cache("daily:catalog",new[]{new MediaItem("old","Filme sintético",ContentKind.Movie,"",localVideo,"","mp4","","","","")},TimeSpan.FromDays(2));
        // Backdates the last success by two days, so the 24-hour refresh is due.
        dailyStore.SavePreference("catalog-sync:daily",new CatalogSyncState(DateTimeOffset.UtcNow.AddDays(-2),null));
        var dailyWindow=new MainWindow(dailyData,false);dailyWindow.Show();
        // Items[0] throws if the cached catalogue loaded empty.
        var daily=(MainViewModel)dailyWindow.DataContext;daily.SelectedItem=daily.Items[0];await daily.PlaySelectedAsync();
        await daily.CheckDailyCatalogAsync();
        if(!daily.IsPlaybackActive||!daily.Player.Native.IsPlaying||daily.Items.All(x=>x.Name!="Canal atualizado")||dailyStore.Preference<CatalogSyncState>("catalog-sync:daily")?.LastSuccess is null)
            throw new InvalidOperationException("Daily update interrupted video or did not persist catalogue");
        // Changes the playlist right after a success; the next check must not read it within 24
        // hours.
        File.WriteAllText(localList,"#EXTM3U\n#EXTINF:-1,Não deve atualizar ainda\n"+localVideo+"\n");
        await daily.CheckDailyCatalogAsync();
        if(daily.Items.Any(x=>x.Name=="Não deve atualizar ainda"))throw new InvalidOperationException("Daily update repeated before 24 hours");
        // Deleting the playlist and backdating again forces a failing refresh. This must keep the
        // cached channel and playback and record a RetryAfter time in the future.
        File.Delete(localList);
        dailyStore.SavePreference("catalog-sync:daily",new CatalogSyncState(DateTimeOffset.UtcNow.AddDays(-2),null));
        await daily.CheckDailyCatalogAsync();
        if(daily.Items.All(x=>x.Name!="Canal atualizado")||!daily.Player.Native.IsPlaying||dailyStore.Preference<CatalogSyncState>("catalog-sync:daily")?.RetryAfter is not {} retry||retry<=DateTimeOffset.UtcNow)throw new InvalidOperationException("Daily offline fallback failed");
        daily.ConfigureGuide(daily.GuidePreferences with{Enabled=false});dailyWindow.Close();
        // A fresh view model on the same folder shows whether the guide opt-out was saved to disk.
        using(var reopened=new MainViewModel(dailyData,false))
            if(reopened.GuidePreferences.Enabled)throw new InvalidOperationException("User EPG opt-out was not preserved after reopening");
        results.Add("PASS: Home has visible Play for movies, series and live; hero next/previous preserves selection; official window icon; six automatic EPG defaults; daily local refresh retains native playback, success timestamp prevents repeat requests, offline cache and delayed retry, EPG opt-out persists. No external provider request.");

        // Login responsive form and explicit empty animation preference.
        var login=new LoginWindow(data);login.Show();await Task.Delay(100);
        // The login form is checked at three window sizes, each requiring controls at least 260 px
        // wide and a loaded logo.
        foreach(var size in new[]{(1120.0,740.0),(800.0,560.0),(1366.0,768.0)})
        {
            login.Width=size.Item1;login.Height=size.Item2;await Task.Delay(100);login.UpdateLayout();
            if(login.EnterButton.ActualWidth<260||login.AccessSelector.ActualWidth<260||login.LoginLogo.Source==null)throw new InvalidOperationException("Login responsive form failed");
            results.Add($"Login {size}: button={login.EnterButton.ActualWidth:0}; presentation={login.Presentation.Visibility}");
        }
        // Reads the preference through the first main window's store. That store uses the same
        // data folder as the login window, so setting the checkbox must persist at once.
        login.ReduceMotion.IsChecked=true;if(!vm.Store.Preference<bool>("ui:reduce-motion"))throw new InvalidOperationException("Reduce animation preference failed");
        // Local cached access should enter without another server request.
        if(!await login.TryEnterAsync())throw new InvalidOperationException("Cached login failed");
        login.Close();
        // Written only if every assertion above passed.
        File.WriteAllLines(Path.Combine(folder,"experience-layout.txt"),results);
    }
}
