using System.IO;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

/// <summary>
/// Shortest run through the real program on local data: a playlist access pointing at a local
/// M3U file that lists a synthetic Y4M video, loaded, played natively and stopped. No network.
/// </summary>
internal static class SmokeTest
{
    internal static async Task RunAsync(string folder)
    {
        string data = Path.Combine(folder, "smoke-data");
        Directory.CreateDirectory(data);
        string video = Path.Combine(data, "smoke.y4m");
        using (var output = File.Create(video))
        {
            output.Write("YUV4MPEG2 W160 H90 F5:1 Ip A1:1 C420jpeg\n"u8);
            for (int frame = 0; frame < 150; frame++)
            {
                output.Write("FRAME\n"u8);
                output.Write(Enumerable.Repeat((byte)(40 + frame % 90), 160 * 90).ToArray());
                output.Write(Enumerable.Repeat((byte)100, 80 * 45).ToArray());
                output.Write(Enumerable.Repeat((byte)180, 80 * 45).ToArray());
            }
        }
        string list = Path.Combine(data, "smoke.m3u");
        File.WriteAllText(list, "#EXTM3U\n#EXTINF:-1 group-title=\"Filmes\",Vídeo sintético\n" + new Uri(video).AbsoluteUri + "\n");
        new Storage(data, new DpapiProtector()).SaveProfile(new AccessProfile("smoke", "Teste local", SourceKind.Playlist, list, "", "", null));

        var window = new MainWindow(data, false);
        window.Show();
        var vm = (MainViewModel)window.DataContext;
        var results = new List<string>();
        await vm.LoadAsync();
        if (vm.SelectedProfile?.Id != "smoke" || vm.Items.Count != 1 || vm.Items[0].Name != "Vídeo sintético") throw new InvalidOperationException("Local playlist catalogue not loaded: " + vm.Status);
        results.Add("PASS: local playlist access loaded " + vm.Items.Count + " item.");
        vm.SelectedItem = vm.Items[0];
        await vm.PlaySelectedAsync();
        for (int i = 0; i < 50 && !vm.Player.Native.IsPlaying; i++) await Task.Delay(100);
        if (!vm.IsPlaybackActive || !vm.Player.Native.IsPlaying) throw new InvalidOperationException("Native player did not play: " + vm.Status);
        results.Add("PASS: native player playing; " + vm.Status);
        vm.Stop();
        if (vm.IsPlaybackActive || window.VideoHost.Children.Contains(window.Video)) throw new InvalidOperationException("Stop did not end playback");
        results.Add("PASS: stopped. Local synthetic video only; no network request.");
        File.WriteAllLines(Path.Combine(folder, "smoke-test.txt"), results);
        window.Close();
    }
}
