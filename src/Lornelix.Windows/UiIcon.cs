/*
 * Draws a stroked line icon chosen by the Kind string from a static table of path geometries laid
 * out on a 24-by-24 grid. Each geometry is parsed and frozen once, when the class is initialized,
 * and shared by all instances. OnRender scales the chosen shape to the control's actual size and
 * strokes it with the Foreground brush; a Kind missing from the table draws nothing. AffectsRender
 * on Kind makes a change of icon trigger a new render.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Lornelix.Windows;

// Ícones vetoriais leves: a ausência de uma fonte de ícones externa mantém o executável independente.
public sealed class UiIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(UiIcon), new FrameworkPropertyMetadata("Play", FrameworkPropertyMetadataOptions.AffectsRender));
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    /// <summary>
    /// Circles are written as arcs ending a hundredth short of their start (12,2 to 11.99,2),
    /// because an arc whose end point equals its start point is not drawn at all.
    /// </summary>
    static readonly Dictionary<string, Geometry> Shapes = new()
    {
        ["Home"] = Shape("M3,10 L12,3 21,10 M5,9 L5,21 10,21 10,14 14,14 14,21 19,21 19,9"),
        ["Live"] = Shape("M3,7 L21,7 21,20 3,20 Z M8,3 L12,7 16,3"),
        ["Films"] = Shape("M3,9 L21,9 21,21 3,21 Z M3,9 L2,4 20,1 21,6 Z M7,3 L10,7 M13,2 L16,6"),
        ["Series"] = Shape("M3,4 L21,4 21,17 3,17 Z M8,21 L16,21 M12,17 L12,21"),
        ["Bookmark"] = Shape("M6,3 L18,3 18,21 12,17 6,21 Z"),
        ["Heart"] = Shape("M12,21 C8,17 2,13 2,8 C2,2 9,1 12,6 C15,1 22,2 22,8 C22,13 16,17 12,21 Z"),
        ["History"] = Shape("M3,8 A9,9 0 1 1 3,15 M3,3 L3,8 8,8 M12,6 L12,12 16,14"),
        ["Clock"] = Shape("M12,2 A10,10 0 1 1 11.99,2 M12,6 L12,12 16,14"),
        ["User"] = Shape("M12,3 A4,4 0 1 1 11.99,3 M4,21 L4,19 C4,12 20,12 20,19 L20,21 Z"),
        ["Settings"] = Shape("M9,2 L15,2 16,6 20,8 22,12 20,16 16,18 15,22 9,22 8,18 4,16 2,12 4,8 8,6 Z M12,8 A4,4 0 1 1 11.99,8"),
        ["Support"] = Shape("M3,15 L3,11 A9,9 0 0 1 21,11 L21,17 C21,21 18,22 14,22 M3,12 L7,12 7,19 3,19 Z M17,12 L21,12 21,19 17,19 Z"),
        ["Refresh"] = Shape("M20,8 A9,9 0 1 0 21,15 M20,3 L20,8 15,8"),
        ["Fullscreen"] = Shape("M3,9 L3,3 9,3 M15,3 L21,3 21,9 M21,15 L21,21 15,21 M9,21 L3,21 3,15"),
        ["Play"] = Shape("M7,3 L21,12 7,21 Z"), ["Pause"] = Shape("M7,4 L7,20 M17,4 L17,20"),
        ["Stop"] = Shape("M5,5 L19,5 19,19 5,19 Z"),
        ["Volume"] = Shape("M3,9 L7,9 12,4 12,20 7,15 3,15 Z M16,8 Q20,12 16,16 M19,5 Q25,12 19,19"),
        ["Search"] = Shape("M10,2 A8,8 0 1 1 9.99,2 M16,16 L22,22"),
        ["ArrowLeft"] = Shape("M15,4 L7,12 15,20"), ["ArrowRight"] = Shape("M9,4 L17,12 9,20")
    };
    /// <summary>
    /// Freezing makes each geometry immutable, so one instance can be shared by every icon and
    /// every thread without change tracking.
    /// </summary>
    static Geometry Shape(string path) { var g = Geometry.Parse(path); g.Freeze(); return g; }
    /// <summary>
    /// At the default 20 units the 24-unit grid is drawn at 20/24 scale; hit testing and focus are
    /// off so clicks and tabbing pass to the elements around the icon.
    /// </summary>
    public UiIcon() { Width = 20; Height = 20; IsHitTestVisible = false; Focusable = false; }
    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // An unrecognized Kind returns after the base render, leaving the control blank.
        if (!Shapes.TryGetValue(Kind, out var geometry)) return;
        // The pen is rebuilt on every render from the current Foreground; its 1.6 width is in grid
        // units and shrinks with the transform, to about 1.33 pixels at the default 20-unit size.
        var pen = new Pen(Foreground, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // Separate horizontal and vertical factors map the grid onto the control, so a control
        // that is not square stretches the icon.
        drawing.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        drawing.DrawGeometry(null, pen, geometry);
        // Pop removes the scale pushed above so nothing drawn afterwards inherits it.
        drawing.Pop();
    }
}
