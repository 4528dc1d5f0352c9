using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RalmeRio.Views;

/// <summary>
/// Turns an <c>avares://</c> address held as a string, such as a news item's banner, into the
/// bitmap it names. Null, and an address with no asset behind it, give null, so the view shows
/// nothing there.
/// </summary>
public sealed class ImageConverter : IValueConverter
{
    public static readonly ImageConverter Instance = new();

    // The banner comes back every few seconds; each picture is read once.
    private readonly Dictionary<string, Bitmap?> loaded = new(StringComparer.Ordinal);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string address || address.Length == 0)
            return null;

        if (!loaded.TryGetValue(address, out Bitmap? bitmap))
        {
            var uri = new Uri(address);
            if (AssetLoader.Exists(uri))
            {
                using var stream = AssetLoader.Open(uri);
                bitmap = new Bitmap(stream);
            }

            loaded[address] = bitmap;
        }

        return bitmap;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Multiplies a number by the factor given as the parameter: the ring's 0–1 progress times 360
/// gives its sweep in degrees.
/// </summary>
public sealed class MultiplyConverter : IValueConverter
{
    public static readonly MultiplyConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double factor = parameter is string text ? double.Parse(text, CultureInfo.InvariantCulture) : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) * factor;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
