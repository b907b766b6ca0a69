/*
 * Code-behind for a user control that loads its XAML content and exposes a string Format
 * dependency property with an empty default and no change callback.
 */
namespace BrinoLin.WPF.Controls;

using System.Windows.Controls;
using System.Windows;

/// <summary>
/// Interaction logic for ExportFormatIcon.xaml
/// </summary>
public partial class ExportFormatIcon : UserControl
{
    public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(string), typeof(ExportFormatIcon), new PropertyMetadata("")); 

    public ExportFormatIcon()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Bindings and styles go through FormatProperty directly, so logic added to this wrapper would
    /// be bypassed.
    /// </summary>
    public string Format
    {
        get
        {
            return (string)this.GetValue(FormatProperty);
        }
        set
        {
            this.SetValue(FormatProperty, value);
        }
    }
}
