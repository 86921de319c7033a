/*
 * Wraps a LibVLCSharp media player behind IPlayer, adding a start probe, cached position and
 * duration, and track listing. The constructor creates the LibVLC instance, sending audio to a
 * dummy output when silent, and hooks events that cache time and length and raise Faulted and
 * Ended. TryPlayAsync sets _probing for its whole run, so errors and end of stream during a start
 * attempt settle the probe instead of reaching subscribers. PositionMs and DurationMs prefer live
 * player values and fall back to the cached ones, and _ended pins the position to the duration
 * until a seek.
 */
using Lornelix.Core;
using LibVLCSharp.Shared;
using System.Linq;
using System.Threading;
namespace Lornelix.Windows;

public sealed class VlcPlayer : IPlayer
{
    readonly LibVLC _vlc;
    /// <summary>
    /// These flags are volatile because libVLC raises its events on its own threads while other
    /// code reads them.
    /// </summary>
    volatile bool _probing, _ended;
    /// <summary>
    /// Written through Interlocked from event handlers that store only positive values, so a zero
    /// report never wipes a known time or length.
    /// </summary>
    long _position, _duration;
    /// <summary>
    /// Rebuilt from the native description on every read, so each access returns a new array; Id -1
    /// is relabelled as the off choice.
    /// </summary>
    public IReadOnlyList<TrackOption> AudioTracks => Native.AudioTrackDescription
        .Select(t => new TrackOption(t.Id, t.Id == -1 ? "Áudio desativado" : t.Name)).ToArray();
    public IReadOnlyList<TrackOption> SubtitleTracks => Native.SpuDescription
        .Select(t => new TrackOption(t.Id, t.Id == -1 ? "Sem legendas" : t.Name)).ToArray();
    public bool SelectAudio(int id) => Native.SetAudioTrack(id);
    public bool SelectSubtitle(int id) => Native.SetSpu(id);
    public MediaPlayer Native { get; }
    public string Version => _vlc.Version;
    public event Action? Faulted, Ended;
    public VlcPlayer(bool silent = false)
    {
        // Loads the native libVLC library, which must happen before the LibVLC instance below is
        // created.
        LibVLCSharp.Shared.Core.Initialize();
        _vlc = new(silent ? new[] { "--quiet", "--no-video-title-show", "--aout=dummy" } : new[] { "--quiet", "--no-video-title-show" });
        Native = new(_vlc);
        Native.EncounteredError += (_, _) => { if (!_probing) Faulted?.Invoke(); };
        Native.TimeChanged += (_, e) => { if (e.Time > 0) Interlocked.Exchange(ref _position, e.Time); };
        Native.LengthChanged += (_, e) => { if (e.Length > 0) Interlocked.Exchange(ref _duration, e.Length); };
        // At end of stream the cached position is set to the cached duration, so the fallback
        // position also reads as finished.
        Native.EndReached += (_, _) => { _ended = true; Interlocked.Exchange(ref _position, Interlocked.Read(ref _duration)); if (!_probing) Ended?.Invoke(); };
    }
    // Retorna apenas depois de o reprodutor provar reprodução real.
    public async Task<bool> TryPlayAsync(Uri address, long resumeMs, int cacheMs, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _probing = true;
        _ended = false;
        // RunContinuationsAsynchronously keeps the awaiting code from resuming inside TrySetResult
        // on the libVLC event thread.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<EventArgs> playing = (_, _) => ready.TrySetResult(true);
        // Whichever of Playing or EncounteredError fires first decides the result; TrySetResult
        // ignores the later one.
        EventHandler<EventArgs> failed = (_, _) => ready.TrySetResult(false);
        Native.Playing += playing;
        Native.EncounteredError += failed;
        try
        {
            Native.Stop();
            // Cached values are cleared after the stop so numbers from the previous stream cannot
            // leak into the new one.
            Interlocked.Exchange(ref _position, 0);
            Interlocked.Exchange(ref _duration, 0);
            using var media = new Media(_vlc, address);
            // Both caching options take milliseconds, so cacheMs 1500 yields
            // :network-caching=1500.
            media.AddOption($":network-caching={cacheMs}");
            media.AddOption($":file-caching={cacheMs}");
            if (!Native.Play(media)) return false;
            // WaitAsync throws TimeoutException after 12 seconds, which the catch below turns into
            // a stop and false; a false result here means an error arrived before playback began.
            if (!await ready.Task.WaitAsync(TimeSpan.FromSeconds(12), ct)) { Native.Stop(); return false; }
            // O relógio só ajuda onde a transmissão o expõe imediatamente. Se o
            // tempo de reprodução não avançar em oito segundos, o reprodutor é
            // parado e a tentativa é dada como falha.
            var clock = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<MediaPlayerTimeChangedEventArgs> tick = (_, e) => { if (e.Time > 0) clock.TrySetResult(true); };
            Native.TimeChanged += tick;
            // The handler is detached in finally whether the wait ended by a tick, a timeout or
            // cancellation.
            try { if (Native.Time <= 0) await clock.Task.WaitAsync(TimeSpan.FromSeconds(8), ct); }
            finally { Native.TimeChanged -= tick; }
            if (resumeMs > 0)
            {
                // Length may not be known yet, so it is polled up to 20 times at 100 ms, about two
                // seconds in total.
                for (int i = 0; i < 20 && Native.Length <= 0; i++) await Task.Delay(100, ct);
                // The target stays 2 seconds short of the end: with length 60000 and resumeMs
                // 59500 the seek goes to 58000; if length is still 0, Math.Max gives 0 and the
                // seek goes to the start.
                if (Native.IsSeekable) Native.Time = Math.Min(resumeMs, Math.Max(0, Native.Length - 2000));
            }
            // The result reflects the state after any seek, not just the earlier Playing event.
            return Native.IsPlaying;
        }
        catch (TimeoutException) { Native.Stop(); return false; }
        catch (OperationCanceledException) { Native.Stop(); throw; }
        finally
        {
            Native.Playing -= playing;
            Native.EncounteredError -= failed;
            // Cleared last, so events raised after the probe reach Faulted and Ended again.
            _probing = false;
        }
    }
    /// <summary>
    /// After the end the duration is reported; otherwise live time, falling back to the cached
    /// value when libVLC returns a negative time.
    /// </summary>
    public long PositionMs => _ended ? DurationMs : (Native.Time >= 0 ? Native.Time : Interlocked.Read(ref _position));
    public long DurationMs => Native.Length > 0 ? Native.Length : Interlocked.Read(ref _duration);
    public int Volume { get => Native.Volume; set => Native.Volume = Math.Clamp(value, 0, 100); }
    public void Pause() => Native.Pause();
    public void Stop() => Native.Stop();
    /// <summary>
    /// Clearing _ended lets PositionMs read live time again; the target is clamped to the range 0
    /// to DurationMs, so -500 becomes 0.
    /// </summary>
    public void Seek(long pos) { if (Native.IsSeekable) { _ended = false; Native.Time = Math.Clamp(pos, 0, DurationMs); } }
    /// <summary>
    /// The player is stopped and disposed before the LibVLC instance it was created from.
    /// </summary>
    public void Dispose() { Native.Stop(); Native.Dispose(); _vlc.Dispose(); }
    // Opção de faixa exibida pela janela; o valor -1 do libVLC representa "desativado".
    public sealed record TrackOption(int Id, string Name) { public override string ToString() => Name; }
}
