/*
 * Gives a window the packaged application icon if it has none and asks DWM for a dark title bar
 * with fixed caption and text colours.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Lornelix.Windows;

internal static class DesktopChrome
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint handle,int attribute,ref int value,int size);

    internal static void Apply(Window window)
    {
        if(window.Icon is null)
        {
            // Uses the widest frame in the .ico file.
            window.Icon=new IconBitmapDecoder(new Uri("pack://application:,,,/Assets/app.ico"),BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames.OrderByDescending(x=>x.PixelWidth).First();
        }
        // This handle is zero until the window's native source has been created.
        var handle=new WindowInteropHelper(window).Handle;
        var dark=1;
        var caption=0x00110E0B;
        var text=0x00F7F6F5;
        // A negative HRESULT means the first attribute ID was rejected, so the same dark flag is
        // tried under the other ID.
        if(DwmSetWindowAttribute(handle,20,ref dark,sizeof(int))<0)DwmSetWindowAttribute(handle,19,ref dark,sizeof(int));
        DwmSetWindowAttribute(handle,35,ref caption,sizeof(int));
        DwmSetWindowAttribute(handle,36,ref text,sizeof(int));
    }
}
