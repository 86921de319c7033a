/*
 * Headered content control that adds a bindable Description string dependency property, which
 * defaults to empty, for settings groups.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lornelix.Windows;

public sealed class SettingsSection : HeaderedContentControl
{
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsSection), new(""));
    public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
}
