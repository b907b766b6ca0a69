using System.Windows;

namespace BrinoLin.WPF.Controls;

/// <summary>
/// Attached property that tags an element, such as a GridViewColumn, with a key.
/// </summary>
public static class ColumnKey {
    /// <summary>
    /// Defaults to null when no key has been set.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ColumnKey), new PropertyMetadata(null));

    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value);
    public static string GetKey(DependencyObject element) => (string)element.GetValue(KeyProperty);
}
