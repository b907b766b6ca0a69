/*
 * Button subclass with a Label string property, defaulting to empty, and an Icon image property,
 * defaulting to null, for its XAML content. Each instance also creates its own ImageService.
 */
namespace BrinoLin.WPF.Controls;

using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using BrinoLin.Core.Services;
using Microsoft.Extensions.Logging;
using Wpf.Ui.Appearance;

/// <summary>
/// Interaction logic for ImageButton.xaml
/// </summary>
public partial class ImageButton : Button
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(ImageButton), new PropertyMetadata(""));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(ImageButton));

     /// <summary>
     /// Created once per button and exposed as a public field, so callers can read or replace it
     /// directly.
     /// </summary>
     public ImageService ImageService = new ImageService();

    public ImageButton()
        {
            this.InitializeComponent();
        }

    public string Label
    {
        get
        {
            return (string)this.GetValue(LabelProperty);
        }
        set
        {
            this.SetValue(LabelProperty, value);
        }
    }

    public ImageSource Icon
    {
        get
        {
            return (ImageSource)this.GetValue(IconProperty);
        }
        set
        {
            this.SetValue(IconProperty, value);
        }
    }

}
