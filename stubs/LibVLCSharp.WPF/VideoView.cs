// Stand-in for LibVLCSharp.WPF's VideoView (the LibVLCSharp.WPF package is not served by the
// package registry here). Only what Lornelix.Windows uses: a MediaPlayer property, a native child
// window whose handle LibVLC draws into, and the WPF Content shown in a borderless transparent
// window owned by the main window and kept over the view's bounds (WPF cannot draw over a native
// window), hidden while the view is unloaded or invisible.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LibVLCSharp.WPF;

[ContentProperty(nameof(Content))]
public class VideoView : Decorator
{
    public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
        new PropertyMetadata(null, (d, _) => ((VideoView)d).Attach()));

    private nint _handle;
    private Window? _overlay;

    public VideoView()
    {
        Child = new NativeSurface(handle => { _handle = handle; Attach(); });
        Loaded += (_, _) => UpdateOverlay();
        Unloaded += (_, _) => _overlay?.Hide();
        IsVisibleChanged += (_, _) => UpdateOverlay();
        LayoutUpdated += (_, _) => PlaceOverlay();
    }

    public MediaPlayer? MediaPlayer { get => (MediaPlayer?)GetValue(MediaPlayerProperty); set => SetValue(MediaPlayerProperty, value); }

    /// <summary>WPF content shown over the video, in the overlay window.</summary>
    public object? Content { get; set; }

    private void Attach()
    {
        if (MediaPlayer is { } player && _handle != 0) player.Hwnd = _handle;
    }

    private void UpdateOverlay()
    {
        if (!IsLoaded || !IsVisible || Window.GetWindow(this) is not { } owner)
        {
            _overlay?.Hide();
            return;
        }
        _overlay ??= new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Owner = owner, Content = Content
        };
        PlaceOverlay();
        _overlay.Show();
    }

    private void PlaceOverlay()
    {
        if (_overlay is null || !IsLoaded || !IsVisible || PresentationSource.FromVisual(this) is not { CompositionTarget: { } target }) return;
        var corner = target.TransformFromDevice.Transform(PointToScreen(new Point(0, 0)));
        if (_overlay.Left != corner.X) _overlay.Left = corner.X;
        if (_overlay.Top != corner.Y) _overlay.Top = corner.Y;
        if (_overlay.Width != ActualWidth) _overlay.Width = ActualWidth;
        if (_overlay.Height != ActualHeight) _overlay.Height = ActualHeight;
    }

    /// <summary>A plain native child window for LibVLC to draw into.</summary>
    private sealed class NativeSurface(Action<nint> created) : HwndHost
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint CreateWindowEx(int exStyle, string className, string name, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint window);

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            const int child = 0x40000000, visible = 0x10000000, clipSiblings = 0x04000000;
            var handle = CreateWindowEx(0, "static", "", child | visible | clipSiblings, 0, 0, 1, 1, parent.Handle, 0, 0, 0);
            created(handle);
            return new HandleRef(this, handle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);
    }
}
