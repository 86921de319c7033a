/*
 * Shows one media item's details, then fills in its synopsis and metadata by loading them
 * asynchronously. The window builds a DetailPresentation and binds to it. Its Loaded, Retry and
 * Closed events start, restart and cancel that presentation's load. Button clicks pass favorite
 * and continue-watching changes through to the shared MainViewModel. A caller that opens the
 * window as a dialog reads PlayItem once it returns.
 */
using System.Windows;
using Lornelix.Core;
using System.Windows.Controls;
namespace Lornelix.Windows;
public partial class DetailsWindow : Window
{
  internal DetailPresentation Presentation { get; }
  public MediaItem? PlayItem { get; private set; }
  internal string SynopsisText => Presentation.Synopsis;
  public DetailsWindow(MainViewModel vm, MediaItem item) : this(vm, item, null) { }
  internal DetailsWindow(MainViewModel vm, MediaItem item, Func<System.Threading.CancellationToken, Task<MediaDetails>>? loader)
  {
    InitializeComponent(); Presentation = new(vm, item, loader); DataContext = Presentation;
    SourceInitialized += (_, _) => DesktopChrome.Apply(this);
    Loaded += async (_, _) => await Presentation.LoadAsync();
    Closed += (_, _) => Presentation.Dispose();
    // Relayout thresholds, for example at 600×1000: compact (height under 650) gives a 220 hero
    // and a 24pt single-line title, and the width of 900 or more keeps the 160-wide poster column.
    SizeChanged += (_, _) => { var compact = ActualHeight < 650; var poster = ActualWidth < 900; DetailHero.Height = compact ? 220 : 340; PosterColumn.Width = new(poster ? 0 : 160); DetailPoster.Visibility = poster ? Visibility.Collapsed : Visibility.Visible; TitleContent.Margin = new(poster ? 0 : 28, 0, 0, 0); HeroContent.Margin = new(compact ? 16 : 28); DetailTitle.FontSize = compact ? 24 : 32; DetailTitle.MaxHeight = compact ? 30 : 84; DetailTitle.TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap; };
  }
  void BackClick(object sender,RoutedEventArgs e) => Close();
  /// <summary>
  /// Setting DialogResult throws InvalidOperationException when the window was not opened with
  /// ShowDialog, so the fallback just closes it; PlayItem is set before either path.
  /// </summary>
  void PlayClick(object sender,RoutedEventArgs e) { PlayItem=Presentation.Item; try{DialogResult=true;}catch(InvalidOperationException){Close();} }
  void FavoriteClick(object sender,RoutedEventArgs e) { Presentation.ToggleFavorite(); }
  void RemoveClick(object sender,RoutedEventArgs e) { Presentation.RemoveContinue(); }
  async void RetryClick(object sender,RoutedEventArgs e) => await Presentation.LoadAsync();
  void OnDetailsKey(object sender,System.Windows.Input.KeyEventArgs e){ if(e.Key==System.Windows.Input.Key.Escape){Close();e.Handled=true;} }
}
internal sealed class DetailPresentation:Observable,IDisposable
{
  MainViewModel vm; Func<System.Threading.CancellationToken,Task<MediaDetails>>? loader; CancellationTokenSource _loading;bool _disposed;
  /// <summary>
  /// Metadata starts as the item's group and Synopsis as a loading message until LoadAsync replaces
  /// them.
  /// </summary>
  public DetailPresentation(MainViewModel vm,MediaItem item,Func<System.Threading.CancellationToken,Task<MediaDetails>>?loader=null){this.vm=vm;this.loader=loader;_loading=new CancellationTokenSource();Item=item;ProfileId=vm.SelectedProfile?.Id??"";Metadata=item.Group;Synopsis="Carregando informações…";}
  public MediaItem Item{get;private set;}
  public Infrastructure.ArtworkService Artwork=>vm.Artwork;
  public string ProfileId{get;} public string Metadata{get;private set;} public string Synopsis{get;private set;}
  public bool CanRetry{get;private set;}
  public bool CanRemove=>Item.WatchedMs>0 && Item.Kind is ContentKind.Movie or ContentKind.Episode;
  public bool HasProgress=>Item.HasProgress; public double ProgressPercent=>Item.ProgressPercent;
  /// <summary>
  /// Example: TotalMs 3,000,000 and WatchedMs 1,200,000 leave 1,800,000 ms, which is 30 minutes;
  /// Math.Max keeps the count from going negative when watched exceeds total.
  /// </summary>
  public string ProgressLabel=>$"{Item.ProgressPercent:0}% assistido · {Math.Ceiling(Math.Max(0L,Item.TotalMs-Item.WatchedMs)/60000d):0} min restantes";
  public string PlayLabel=>Item.Kind==ContentKind.Live?"Assistir ao vivo":Item.HasProgress&&Item.ProgressPercent<95?"Continuar assistindo":"Assistir agora";
  public string FavoriteLabel=>vm.Store.Watches(ProfileId).Any(x=>x.ItemId==Item.Id&&x.Favorite)?"♥ Na minha lista":"♡ Minha lista";
  public void ToggleFavorite(){vm.ToggleFavoriteFor(Item);Changed(nameof(FavoriteLabel));}
  /// <summary>
  /// Progress is cleared on a copy of the item, and every property that depends on progress is
  /// re-raised so the bindings refresh.
  /// </summary>
  public void RemoveContinue(){vm.SelectedItem=Item;vm.RemoveFromContinue();Item=Item with{WatchedMs=0,TotalMs=0};foreach(var n in new[]{nameof(Item),nameof(CanRemove),nameof(HasProgress),nameof(ProgressPercent),nameof(ProgressLabel),nameof(PlayLabel)})Changed(n);}
  public async Task LoadAsync()
  {
    if(_disposed) return;
    // Cancelling the previous token means an earlier load, such as one still running when Retry is
    // clicked, cannot overwrite the newer result.
    _loading.Cancel();_loading.Dispose();_loading=new CancellationTokenSource();var ct=_loading.Token;
    CanRetry=false;Changed(nameof(CanRetry));Synopsis="Carregando informações…";Changed(nameof(Synopsis));
    try
    {
      // The post-await check also drops results from a loader that ignored the token.
      var d=loader==null?await vm.GetDetailsAsync(Item,ct):await loader(ct); ct.ThrowIfCancellationRequested();
      // Blank parts are skipped and duplicates are removed. For example, group "Filmes", year
      // "2010" and an empty rating give "Filmes · 2010".
      Metadata=string.Join(" · ",new[]{Item.Group,d.Year,d.Duration,string.IsNullOrWhiteSpace(d.Rating)?"":"Nota "+d.Rating,d.Genre}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct());
      Synopsis=!string.IsNullOrWhiteSpace(d.Synopsis)?d.Synopsis:!string.IsNullOrWhiteSpace(Item.Summary)?Item.Summary:"Esta fonte não disponibilizou uma sinopse.";
      // Retry is offered only when neither the loaded details nor the item itself has a synopsis.
      CanRetry=string.IsNullOrWhiteSpace(d.Synopsis)&&string.IsNullOrWhiteSpace(Item.Summary);
      Changed(nameof(Metadata));Changed(nameof(Synopsis));Changed(nameof(CanRetry));
    }
    catch(OperationCanceledException){}
    catch(Exception){if(!_disposed&&!ct.IsCancellationRequested){Synopsis="Não foi possível obter os detalhes. Você ainda pode assistir.";CanRetry=true;Changed(nameof(Synopsis));Changed(nameof(CanRetry));}}
  }
  /// <summary>
  /// The flag makes any later LoadAsync return at once; the Closed event calls this method.
  /// </summary>
  public void Dispose(){_disposed=true;_loading.Cancel();_loading.Dispose();}
}
