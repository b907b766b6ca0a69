// Stands in for the MvvmCross WPF platform: the La.ng attached property that binds an element's
// properties to the texts of its view model's TextSource, and the list of the bindings it made.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MvvmCross.Localization;

namespace MvvmCross.Platforms.Wpf.Binding;

public static class La
{
    public static readonly DependencyProperty ngProperty =
        DependencyProperty.RegisterAttached("ng", typeof(string), typeof(La), new PropertyMetadata(null, OnNgChanged));

    public static string? Getng(DependencyObject element) => (string?)element.GetValue(ngProperty);

    public static void Setng(DependencyObject element, string? value) => element.SetValue(ngProperty, value);

    /// <summary>"Text Key; ToolTip Key2": each named property shows TextSource's text under the key.</summary>
    private static void OnNgChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement target || e.NewValue is not string ng)
        {
            return;
        }
        var bindings = MvxBinding.MvxMvvmCrossBindingCreator.GetBindingsList(target, create: true)!;
        foreach (var clause in ng.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = clause.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var property = DependencyPropertyDescriptor.FromName(parts[0], target.GetType(), target.GetType())?.DependencyProperty;
            if (parts.Length < 2 || property == null)
            {
                continue;
            }
            // This is a plain WPF binding to the DataContext's TextSource through a converter, not
            // an MvvmCross binding. Everything after the first space of a clause is taken as the
            // key.
            target.SetBinding(property, new System.Windows.Data.Binding("TextSource") { Converter = LanguageConverter.Instance, ConverterParameter = parts[1] });
            bindings.Add(new Unbinding(target, property));
        }
    }

    private sealed class LanguageConverter : IValueConverter
    {
        public static LanguageConverter Instance { get; } = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => (value as IMvxLanguageBinder)?.GetText((string)parameter!);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    private sealed class Unbinding(DependencyObject target, DependencyProperty property) : IDisposable
    {
        public void Dispose() => BindingOperations.ClearBinding(target, property);
    }
}

public static class MvxBinding
{
    public static class MvxMvvmCrossBindingCreator
    {
        private static readonly DependencyProperty BindingsProperty =
            DependencyProperty.RegisterAttached("Bindings", typeof(IList<IDisposable>), typeof(MvxMvvmCrossBindingCreator));

        /// <summary>The bindings La.ng made on the element; null if it made none.</summary>
        public static IList<IDisposable>? GetBindingsList(DependencyObject element, bool create = false)
        {
            var bindings = (IList<IDisposable>?)element.GetValue(BindingsProperty);
            if (bindings == null && create)
            {
                element.SetValue(BindingsProperty, bindings = new List<IDisposable>());
            }
            return bindings;
        }
    }
}
