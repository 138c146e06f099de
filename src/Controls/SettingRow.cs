/*
 * A content control that carries Title and Description strings as dependency properties and is not
 * itself focusable by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Branetor.Controls;

public class SettingRow : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SettingRow), new PropertyMetadata(""));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingRow), new PropertyMetadata(""));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => (string?)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>
    /// This changes Focusable's default for SettingRow only, so keyboard focus skips the row
    /// wrapper. Focusable controls placed inside it are unaffected.
    /// </summary>
    static SettingRow()
    {
        FocusableProperty.OverrideMetadata(typeof(SettingRow), new FrameworkPropertyMetadata(false));
    }
}
