/*
 * Edits the guide configuration: the enable switch, country codes, a time offset in minutes, six
 * source URLs with their own toggles, and an optional source-channel mapping for the current guide
 * item. The constructor fills the controls from the view model's current preferences. ReadOptions
 * validates the inputs and builds a new EpgPreferences, which Save passes to the view model.
 * Validation errors keep the window open.
 */
using System.Windows;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

public partial class EpgSourcesWindow:Window
{
  MainViewModel _vm; EpgPreferences _original; MediaItem? _channel; string? _selectedKey;
  public EpgSourcesWindow(MainViewModel vm)
  {
    // Height is clamped to the work area minus 32, but never below MinHeight; for example, a 900
    // work area caps it at 868.
    _vm=vm;_original=vm.GuidePreferences;_channel=vm.GuideItem;InitializeComponent();Height=Math.Min(Height,Math.Max(MinHeight,SystemParameters.WorkArea.Height-32));SourceInitialized += (_, _) => DesktopChrome.Apply(this);
    AccessName.Text=vm.SelectedProfile?.Name ?? "Selecione um acesso primeiro"; CountryBox.Text=_original.Countries;OffsetBox.Text=_original.OffsetMinutes.ToString();EnableSources.IsChecked=_original.Enabled;SetSources(_original.Sources ?? MultiEpgService.Defaults);
    // Calling SearchChanged directly fills the selector before the user types. The initial key is
    // the existing mapping for this channel, if there is one.
    ChannelName.Text=_channel?.Name ?? "Selecione um canal no player para associar a programação.";_selectedKey=_channel==null?null:_original.Mappings?.GetValueOrDefault(_channel.Id);SearchChanged(this,new(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,System.Windows.Controls.UndoAction.None));ChannelSelector.SelectionChanged += (_, _) => { if (ChannelSelector.SelectedItem is Choice c) _selectedKey = c.Key; };SaveButton.IsEnabled=vm.SelectedProfile!=null;
  }
  /// <summary>
  /// Sources are padded with the defaults to exactly six slots; entries past the sixth are ignored.
  /// </summary>
  void SetSources(EpgSource[] sources){var d=MultiEpgService.Defaults;var s=Enumerable.Range(0,6).Select(i=>i<sources.Length?sources[i]:d[i]).ToArray();var boxes=new[]{SourceOne,SourceTwo,SourceThree,SourceFour,SourceFive,SourceSix};var toggles=new[]{EnableOne,EnableTwo,EnableThree,EnableFour,EnableFive,EnableSix};for(int i=0;i<6;i++){boxes[i].Password=s[i].Url;toggles[i].IsChecked=s[i].Enabled;}}
  private void DefaultsClick(object sender,RoutedEventArgs e){SetSources(MultiEpgService.Defaults);EnableSources.IsChecked=true;}
  void SearchChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)
  {
    // TextChanged can fire before the selector exists, so this returns until it does.
    if (ChannelSelector==null) return;
    // The currently selected key is kept even when it fails the search filter, so filtering does
    // not drop the selection; the list is capped at 200.
    var channels=_vm.GuideChannels.Where(x=>x.Name.Contains(ChannelSearch.Text,StringComparison.CurrentCultureIgnoreCase)||x.Key==_selectedKey).DistinctBy(x=>x.Key).Take(200).Select(x=>new Choice(x.Key,x.Name+" · "+x.Source)).ToArray();ChannelSelector.ItemsSource=channels;ChannelSelector.SelectedItem=channels.FirstOrDefault(x=>x.Key==_selectedKey);ChannelSelector.IsEnabled=_channel!=null;
  }
  /// <summary>
  /// A null key removes this channel's mapping when the window saves.
  /// </summary>
  private void AutomaticClick(object sender,RoutedEventArgs e){_selectedKey=null;ChannelSelector.SelectedIndex=-1;}
  internal EpgPreferences ReadOptions()
  {
    // The offset must lie between −720 and +840 minutes, which is −12 to +14 hours.
    MultiEpgService.Countries(CountryBox.Text);if(!int.TryParse(OffsetBox.Text,out var offset)||offset<-720||offset>840) throw new ArgumentException("Informe o ajuste entre −720 e +840 minutos.");
    var addresses=new[]{SourceOne.Password,SourceTwo.Password,SourceThree.Password,SourceFour.Password,SourceFive.Password,SourceSix.Password};var enabled=new[]{EnableOne.IsChecked==true,EnableTwo.IsChecked==true,EnableThree.IsChecked==true,EnableFour.IsChecked==true,EnableFive.IsChecked==true,EnableSix.IsChecked==true};
    // Only enabled sources are checked, so a disabled slot may hold any text.
    for(int i=0;i<6;i++) if(enabled[i])SourceValidation.Http(MultiEpgService.Expand(addresses[i],"BR"));
    var defaults=MultiEpgService.Defaults;var values=addresses.Select((url,i)=>new EpgSource(defaults[i].Name,url.Trim(),enabled[i])).ToArray();
    // The mapping is copied, so _original is never modified.
    var map=new Dictionary<string,string>(_original.Mappings??new());if(_channel!=null){if(_selectedKey==null)map.Remove(_channel.Id);else map[_channel.Id]=_selectedKey;}
    return new(EnableSources.IsChecked==true,CountryBox.Text.ToUpperInvariant(),offset,values,map);
  }
  /// <summary>
  /// An ArgumentException keeps the window open and shows the notice instead of closing.
  /// </summary>
  void SaveClick(object sender,RoutedEventArgs e){try{_vm.ConfigureGuide(ReadOptions());Close();}catch(ArgumentException){Notice.Text="Confira os códigos dos países, URLs HTTP(S) e o ajuste de horário.";}}
  void CancelClick(object sender,RoutedEventArgs e)=>Close();
  private sealed record Choice(string Key,string Label);
}
