/*
 * A RadioButton that stores Icon and Badge text as dependency properties, so both can be bound and
 * styled.
 */
using System.Windows;
using System.Windows.Controls;

namespace Branetor.Controls;

/// <summary>
/// Sidebar navigation entry with icon and optional trailing badge.
/// </summary>
public class NavItem : RadioButton
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(NavItem), new PropertyMetadata(""));

    /// <summary>
    /// Badge defaults to null rather than to Icon's empty string, so an unset badge stays null.
    /// </summary>
    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(string), typeof(NavItem), new PropertyMetadata(null));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Badge
    {
        get => (string?)GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }
}
