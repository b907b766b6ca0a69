/*
 * A one-way converter that maps a profile-type string to an image held by the resolved
 * ImageService. The image service is resolved lazily on the first conversion.
 */
using BrinoLin.Core.Services;
using BrinoLin.Selections;
using MvvmCross;
using System.Globalization;
using System.Windows.Data;

namespace BrinoLin.WPF.Converters;

public class ProfileTypeConverter : IValueConverter
{
    private ImageService? ImageService;
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Resolved from the IoC container on first use and cached in the field, so later
        // conversions skip the lookup.
        ImageService ??= Mvx.IoCProvider.Resolve<ImageService>();
        // A null value counts as having no profile type and gets the green heart.
        if (value == null) return ImageService.HeartGreen;
        if (value is string s && s == (string)ProfileType.PulseControlled) return ImageService.HeartRed;
        if (value is string s1 && s1 == (string)ProfileType.PowbrinoLinled) return ImageService.HeartBlue;
        if (value is string s2 && s2 == (string)ProfileType.Topographic) return ImageService.Globe;
        // Any other non-null value, or a non-string, yields no image.
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
