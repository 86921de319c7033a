/*
 * Drives the featured banner: a six-second timer asks the MainViewModel to rotate its featured
 * item, while a slow zoom on the artwork and a fade-in after each change add motion. UpdateMotion
 * is the single place that decides whether rotation and zoom run; it is called on load, visibility
 * changes, pause toggles and view-model changes to FeaturedItem or ReduceMotion. The view model is
 * taken from DataContext at load and unsubscribed on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lornelix.Windows;

public partial class HeroBanner:UserControl
{
    private MainViewModel? _vm;
    private bool _paused;
    /// <summary>
    /// Ticks only while UpdateMotion has started it; the six-second interval matches the length of
    /// the zoom animation.
    /// </summary>
    private readonly DispatcherTimer _rotation=new(){Interval=TimeSpan.FromSeconds(6)};
    public event RoutedEventHandler? PlayRequested;
    public event RoutedEventHandler? DetailsRequested;
    public HeroBanner()
    {
        InitializeComponent();
        Loaded+=(_,_)=>
        {
            _vm=DataContext as MainViewModel;
            if(_vm!=null)_vm.PropertyChanged+=OnViewModelChanged;
            UpdateMotion();
        };
        Unloaded+=(_,_)=>
        {
            _rotation.Stop();
            if(_vm!=null)_vm.PropertyChanged-=OnViewModelChanged;
            StopMotion();
        };
        IsVisibleChanged+=(_,_)=>UpdateMotion();
        _rotation.Tick+=(_,_)=>
        {
            // Rotation is skipped while the pointer is over the banner, focus is inside it or its
            // window is inactive.
            if(_vm==null||IsMouseOver||IsKeyboardFocusWithin||Window.GetWindow(this)?.IsActive!=true)return;
            if(FindScroll() is {} scroll)
            {
                var top=TransformToAncestor(scroll).Transform(new Point(0,0)).Y;
                // Skips rotation when scrolled out of view: with top at -300 and a height of 280,
                // the bottom is at -20, so the banner is hidden.
                if(top+ActualHeight<=0||top>=scroll.ViewportHeight)return;
            }
            _vm.RotateFeatured(1);
        };
        SizeChanged+=(_,_)=>
        {
            Canvas.Clip=new RectangleGeometry(new Rect(0,0,ActualWidth,ActualHeight),12,12);
            // Below 1000 pixels wide the heading and margins shrink.
            Heading.FontSize=ActualWidth<1000?32:44;
            HeroContent.Margin=ActualWidth<1000?new Thickness(28,20,28,20):new Thickness(44,28,44,28);
        };
    }
    private ScrollViewer? FindScroll()
    {
        for(DependencyObject? d=this;d!=null;d=VisualTreeHelper.GetParent(d))
            if(d is ScrollViewer sv)return sv;
        return null;
    }
    private void OnViewModelChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e)
    {
        if(e.PropertyName==nameof(MainViewModel.FeaturedItem))
        {
            UpdateMotion();
            // The fade-in runs only when neither the view model nor the system settings ask for
            // reduced animation.
            if(_vm?.ReduceMotion!=true&&SystemParameters.ClientAreaAnimation&&IsVisible)
            {
                HeroContent.BeginAnimation(OpacityProperty,new DoubleAnimation(.4,1,TimeSpan.FromMilliseconds(350)));
                ArtworkLayer.BeginAnimation(OpacityProperty,new DoubleAnimation(.35,1,TimeSpan.FromMilliseconds(450)));
            }
        }
        else if(e.PropertyName==nameof(MainViewModel.ReduceMotion))UpdateMotion();
    }
    private void StopMotion()
    {
        ArtworkScale.BeginAnimation(ScaleTransform.ScaleXProperty,null);
        ArtworkScale.BeginAnimation(ScaleTransform.ScaleYProperty,null);
        HeroContent.BeginAnimation(OpacityProperty,null);
        ArtworkLayer.BeginAnimation(OpacityProperty,null);
    }
    private void UpdateMotion()
    {
        _rotation.Stop();
        StopMotion();
        // Any of these conditions stops the timer and the zoom and shows the play icon.
        if(!IsLoaded||!IsVisible||_vm==null||_paused||_vm.ReduceMotion)
        {
            if(RotationIcon!=null)RotationIcon.Kind="Play";
            return;
        }
        RotationIcon.Kind="Pause";
        _rotation.Start();
        if(SystemParameters.ClientAreaAnimation)
        {
            // Zooms from 1 to 1.035 over one rotation interval and holds the end value; the same
            // animation drives both axes so the aspect ratio is kept.
            var animation=new DoubleAnimation(1,1.035,TimeSpan.FromSeconds(6)){FillBehavior=FillBehavior.HoldEnd};
            ArtworkScale.BeginAnimation(ScaleTransform.ScaleXProperty,animation);
            ArtworkScale.BeginAnimation(ScaleTransform.ScaleYProperty,animation);
        }
    }
    private void PreviousClick(object sender,RoutedEventArgs e)=>_vm?.RotateFeatured(-1);
    private void NextClick(object sender,RoutedEventArgs e)=>_vm?.RotateFeatured(1);
    private void RotationClick(object sender,RoutedEventArgs e)
    {
        // Toggling pause goes through UpdateMotion so the timer, animations and icon stay in step.
        _paused=!_paused;UpdateMotion();
        RotationButton.ToolTip=_paused?"Retomar destaques":"Pausar destaques";
    }
    /// <summary>
    /// The banner only raises these events; handling play and details is left to the container.
    /// </summary>
    private void PlayClick(object sender,RoutedEventArgs e)=>PlayRequested?.Invoke(this,e);
    private void DetailsClick(object sender,RoutedEventArgs e)=>DetailsRequested?.Invoke(this,e);
}
