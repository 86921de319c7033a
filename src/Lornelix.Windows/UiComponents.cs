/*
 * Declares named control types; each inherits everything from its WPF base class, and only Sidebar
 * adds a member, a Footer dependency property beside its header and content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lornelix.Windows;
public sealed class Sidebar:HeaderedContentControl {public static readonly DependencyProperty FooterProperty=DependencyProperty.Register(nameof(Footer),typeof(object),typeof(Sidebar));public object? Footer{get=>GetValue(FooterProperty);set=>SetValue(FooterProperty,value);}}
public sealed class TopBar:ContentControl { }
/// <summary>
/// Not sealed, because four card types derive from it: ContinueWatchingCard, ChannelCard, MovieCard
/// and SeriesCard.
/// </summary>
public class MediaCard:ContentControl { }
public sealed class ContinueWatchingCard:MediaCard { }
public sealed class ChannelCard:MediaCard { }
public sealed class EmptyState:ContentControl { }
public sealed class CategoryList:ContentControl { }
public sealed class LivePlayerPanel:Grid { }
public sealed class EpgTimeline:ContentControl { }
public sealed class MovieCard:MediaCard { }
public sealed class SeriesCard:MediaCard { }
public sealed class AccessCard:ContentControl { }
