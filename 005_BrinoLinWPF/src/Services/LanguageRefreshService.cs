/*
 * Reapplies the current culture to every open window after a language change. Each window's
 * Language is updated. The visual tree is then walked recursively, and any element that carries an
 * La "ng" value has its MvvmCross bindings disposed and cleared. That value is then reset, which
 * rebuilds the bindings and their localized text.
 */
using MvvmCross.Platforms.Wpf.Binding;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace BrinoLin.WPF.Services;

public static class LanguageRefreshService
{
    public static void RefreshAllWindows()
    {
        foreach (Window window in Application.Current.Windows)
        {
            // Updating Language lets culture-aware formatting in WPF bindings pick up the new
            // culture.
            window.Language = XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
            RefreshElement(window);
        }
    }

    private static void RefreshElement(DependencyObject element)
    {
        if (element is FrameworkElement fe)
        {
            // Only elements with a non-empty ng value are rebuilt. The recursion still visits the
            // children of every element.
            var ng = MvvmCross.Platforms.Wpf.Binding.La.Getng(fe);
            if (!string.IsNullOrEmpty(ng))
            {
                var bindings = MvxBinding.MvxMvvmCrossBindingCreator.GetBindingsList(fe);
                if (bindings != null)
                {
                    // A copy is iterated because disposing a binding while enumerating the live
                    // list could change the list.
                    foreach (var b in bindings.ToList())
                        b.Dispose();
                    bindings.Clear();
                }

                // Setting null and then the original string makes the value actually change, so
                // the bindings are created again from it.
                MvvmCross.Platforms.Wpf.Binding.La.Setng(fe, null);
                MvvmCross.Platforms.Wpf.Binding.La.Setng(fe, ng);
            }
        }

        // Only the visual tree is walked. Elements that are not yet in it, such as content not yet
        // shown, are skipped.
        int count = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            RefreshElement(child);
        }
    }
}
