/*
 * Shows an image fetched through an ArtworkService on top of a dark placeholder with "A41" text.
 * Any change to its properties, a DPI change or loading calls Reload, which cancels the request in
 * flight, clears the image and starts a new fetch; unloading only cancels. Only the newest request
 * can set the image, because each one checks its own cancellation token before assigning.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

public sealed class ArtworkView:UserControl
{
    /// <summary>
    /// Each property's change callback triggers a full Reload, so setting several properties in a
    /// row starts and cancels several fetches.
    /// </summary>
    public static readonly DependencyProperty SourceUrlProperty=DependencyProperty.Register(nameof(SourceUrl),typeof(string),typeof(ArtworkView),new PropertyMetadata("",Changed)), ProfileIdProperty=DependencyProperty.Register(nameof(ProfileId),typeof(string),typeof(ArtworkView),new PropertyMetadata("",Changed)), ServiceProperty=DependencyProperty.Register(nameof(Service),typeof(ArtworkService),typeof(ArtworkView),new PropertyMetadata(null,Changed)), DecodeWidthProperty=DependencyProperty.Register(nameof(DecodeWidth),typeof(int),typeof(ArtworkView),new PropertyMetadata(160,Changed)), FillProperty=DependencyProperty.Register(nameof(Fill),typeof(bool),typeof(ArtworkView),new PropertyMetadata(false,Changed));
    private readonly Image _image;
    private CancellationTokenSource? _request;
    public int DecodeWidth{get=>(int)GetValue(DecodeWidthProperty);set=>SetValue(DecodeWidthProperty,value);}
    public bool Fill{get=>(bool)GetValue(FillProperty);set=>SetValue(FillProperty,value);}
    public string SourceUrl{get=>(string)GetValue(SourceUrlProperty);set=>SetValue(SourceUrlProperty,value);}
    public string ProfileId{get=>(string)GetValue(ProfileIdProperty);set=>SetValue(ProfileIdProperty,value);}
    public ArtworkService? Service{get=>(ArtworkService?)GetValue(ServiceProperty);set=>SetValue(ServiceProperty,value);}
    internal bool HasImage=>_image.Source is not null;
    public ArtworkView()
    {
        _image=new Image{Stretch=System.Windows.Media.Stretch.Uniform};
        var placeholder=new Grid{Background=new SolidColorBrush(Color.FromRgb(35,35,43))};
        placeholder.Children.Add(new TextBlock{Text="A41",Foreground=new SolidColorBrush(Color.FromRgb(255,138,24)),FontSize=18,FontWeight=FontWeights.Bold,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center});
        placeholder.Children.Add(_image);Content=new Border{CornerRadius=new CornerRadius(4),Child=placeholder};
        // Not hit-testable or focusable, so clicks and focus go to whatever element contains it.
        Loaded+=(_,_)=>Reload();Unloaded+=(_,_)=>Cancel();IsHitTestVisible=false;Focusable=false;
        // Clips to a rounded rectangle (radius 6) that is rebuilt on every resize.
        SizeChanged+=(_,_)=>Clip=new RectangleGeometry(new Rect(0,0,ActualWidth,ActualHeight),6,6);
    }
    private static void Changed(DependencyObject d,DependencyPropertyChangedEventArgs e)=>((ArtworkView)d).Reload();
    protected override void OnDpiChanged(DpiScale oldDpi,DpiScale newDpi){base.OnDpiChanged(oldDpi,newDpi);Reload();}
    private void Cancel(){_request?.Cancel();_request?.Dispose();_request=null;}
    private async void Reload()
    {
        // The old image is cleared first, so a stale picture never stays visible while a new one
        // loads or when inputs become empty.
        Cancel();_image.Source=null;_image.Stretch=Fill?Stretch.UniformToFill:System.Windows.Media.Stretch.Uniform;
        if(Content is Border placeholderBorder&&placeholderBorder.Child is Grid placeholderGrid)
        {
            // In fill mode the placeholder text is hidden and its background is made transparent,
            // so only the image shows.
            placeholderGrid.Children[0].Visibility=Fill?Visibility.Collapsed:Visibility.Visible;
            placeholderGrid.Background=Fill?Brushes.Transparent:new SolidColorBrush(Color.FromRgb(35,35,43));
        }
        // Nothing is fetched until the control is loaded and has a service, a profile id and a
        // source URL; Loaded calls Reload again later.
        if(!IsLoaded||Service is null||string.IsNullOrWhiteSpace(SourceUrl)||string.IsNullOrWhiteSpace(ProfileId))return;
        // Inputs are copied into locals so a property change during the await cannot mix values
        // between two requests.
        _request=new CancellationTokenSource();var ct=_request.Token;var service=Service;var id=ProfileId;var source=SourceUrl;
        try
        {
            // Checked again after the await, because a newer Reload may have cancelled this
            // request while the bytes were loading.
            var bytes=await service.GetAsync(id,source,ct);ct.ThrowIfCancellationRequested();
            if(bytes is null||bytes.Length==0)return;
            var image=new BitmapImage();
            using(var stream=new MemoryStream(bytes))
            {
                // Decode width is the logical width times the DPI scale, clamped to 64–960 pixels:
                // 160 at 150% gives 240. OnLoad reads all pixels before the stream is disposed,
                // and Freeze makes the bitmap immutable.
                image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=Math.Clamp((int)Math.Ceiling(DecodeWidth*VisualTreeHelper.GetDpi(this).DpiScaleX),64,960);image.StreamSource=stream;image.EndInit();image.Freeze();
                _image.Stretch=Fill?Stretch.UniformToFill:System.Windows.Media.Stretch.Uniform;ct.ThrowIfCancellationRequested();_image.Source=image;
            }
        }
        catch(OperationCanceledException){}
        catch(Exception){}
    }
}
