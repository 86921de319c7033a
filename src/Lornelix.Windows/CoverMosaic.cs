/*
 * Builds a non-interactive 3×4 grid of cover tiles that is tilted and drifts slowly up and down.
 * The tiles are filled from artwork bytes already cached in Storage for a profile. LoadCached
 * clears and rebuilds the tiles. Animate restarts or stops the drift whenever the control loads,
 * its visibility changes or Reduce is called, and Unloaded removes the drift.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

public sealed class CoverMosaic : UserControl
{
    private readonly UniformGrid _tiles;
    private readonly TranslateTransform _motion;
    private bool _reduced;
    public CoverMosaic()
    {
        _tiles=new UniformGrid{Columns=3,Rows=4,Width=650,Height=920};_motion=new TranslateTransform();IsHitTestVisible=false;
        // The rotation pivots at 325,460, which is the centre of the 650×920 grid, and the drift
        // translation is applied after it.
        var transform=new TransformGroup();transform.Children.Add(new RotateTransform(-10,325,460));transform.Children.Add(_motion);
        _tiles.RenderTransform=transform;Content=_tiles;HorizontalContentAlignment=HorizontalAlignment.Center;VerticalContentAlignment=VerticalAlignment.Center;
        Loaded+=(_,_)=>Animate();Unloaded+=(_,_)=>_motion.BeginAnimation(TranslateTransform.YProperty,null);IsVisibleChanged+=(_,_)=>Animate();
    }
    public void Reduce(bool reduced){_reduced=reduced;Animate();}
    private void Animate()
    {
        // Clearing first stops any running animation, so repeated calls never stack and a disabled
        // state leaves the grid at rest.
        _motion.BeginAnimation(TranslateTransform.YProperty,null);
        // The drift runs only when the control is loaded and visible, the caller has not reduced
        // motion, and the system client-area animation setting is on.
        if(!IsLoaded||!IsVisible||_reduced||!SystemParameters.ClientAreaAnimation)return;
        _motion.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(-24,24,TimeSpan.FromSeconds(42)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
    }
    public void LoadCached(Storage store,AccessProfile profile)
    {
        _tiles.Children.Clear();var loaded=new List<BitmapSource>();
        if(profile is not null)
        {
            var catalog=store.Cached<List<MediaItem>>(profile.Id+":catalog",true)??[];
            foreach(var item in catalog.Where(x=>x.Kind is ContentKind.Movie or ContentKind.Series).Take(24))
            {
                // The artwork cache key is the profile id, ":art:", and the uppercase hex SHA-256
                // of the artwork URL's UTF-8 bytes.
                var key=profile.Id+":art:"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.ArtworkUrl)));
                // Missing entries and anything over 4,000,000 bytes are skipped, and bytes that
                // fail to decode are swallowed below.
                var bytes=store.Cached<byte[]>(key,true);if(bytes is null||bytes.Length>4_000_000)continue;
                try
                {
                    // OnLoad decodes fully before the stream is disposed, and Freeze lets the
                    // bitmap be used across threads.
                    using var stream=new MemoryStream(bytes);var image=new BitmapImage();image.BeginInit();image.StreamSource=stream;image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=180;image.EndInit();image.Freeze();loaded.Add(image);
                }
                catch(Exception){}
                // At most 24 movie or series entries are scanned, and the scan stops at 12 decoded
                // images, one per tile.
                if(loaded.Count==12)break;
            }
        }
        for(var i=0;i<12;i++)
        {
            var gradient=new LinearGradientBrush(i%3==0?Color.FromRgb(98,49,22):Color.FromRgb(27,59,76),Color.FromRgb(10,16,23),90);
            var cell=new Border{Margin=new Thickness(8),CornerRadius=new CornerRadius(10),Background=gradient,BorderBrush=new SolidColorBrush(Color.FromRgb(51,59,66)),BorderThickness=new Thickness(1),ClipToBounds=true};
            // Fewer than 12 images repeat cyclically: with 5 images, tile 7 shows image 2 (7 % 5).
            // With none, each tile gets a faint icon that alternates between Films and Series.
            if(loaded.Count>0)cell.Child=new Image{Source=loaded[i%loaded.Count],Stretch=Stretch.UniformToFill};
            else
            {
                var stack=new Grid();
                stack.Children.Add(new UiIcon{Kind=i%2==0?"Films":"Series",Width=52,Height=52,Foreground=new SolidColorBrush(Color.FromArgb(60,255,181,107))});
                cell.Child=stack;
            }
            _tiles.Children.Add(cell);
        }
    }
}
