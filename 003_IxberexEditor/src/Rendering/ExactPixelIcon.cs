/*
 * Renders raster icons in a WPF Image so that each source pixel lands on exactly one device pixel.
 * Setting the attached Asset property on an Image creates an ImageState for it, which listens for
 * Loaded, Unloaded and DpiChanged. While the Image is loaded, each change picks the listed pixel
 * size closest to the nominal DIP size at the current DPI, tries to load a PNG variant of that
 * size from the application's resources, stamps the bitmap with the monitor DPI and sizes the
 * Image in DIPs to match. Decoded variants are cached process-wide by URI, and ResolveNativeBitmap
 * runs the same steps for callers that have no Image.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using Ixberex.Documents;

namespace Ixberex.Editor.Rendering;

/// <summary>
/// Binds a shared immutable raster icon to a native WPF image surface.
/// Selection is DPI-only: equal physical DPI yields identical
/// source, layout, and drawing state.
/// </summary>
public static partial class ExactPixelIcon
{
    internal const string DefaultAvailablePixelSizes = "24,26,30,32,36,40,42,48,54,60,72,84,96";

    public static readonly DependencyProperty AssetProperty =
        DependencyProperty.RegisterAttached(
            "Asset",
            typeof(BitmapSource),
            typeof(ExactPixelIcon),
            new PropertyMetadata(null, AssetChanged));

    /// <summary>
    /// Changing this size only re-renders images that already have state; see GeometryChanged.
    /// </summary>
    public static readonly DependencyProperty NominalDipSizeProperty =
        DependencyProperty.RegisterAttached(
            "NominalDipSize",
            typeof(double),
            typeof(ExactPixelIcon),
            new PropertyMetadata(24d, GeometryChanged));

    public static readonly DependencyProperty AvailablePixelSizesProperty =
        DependencyProperty.RegisterAttached(
            "AvailablePixelSizes",
            typeof(string),
            typeof(ExactPixelIcon),
            new PropertyMetadata(DefaultAvailablePixelSizes, GeometryChanged));

    /// <summary>
    /// ConditionalWeakTable ties each state object to its Image without keeping the Image alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, ImageState> States = new();
    /// <summary>
    /// Keys ignore letter case, so URIs that differ only in case share one decoded bitmap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> DecodedSources =
        new(StringComparer.OrdinalIgnoreCase);

    public static BitmapSource GetAsset(DependencyObject element)
        => (BitmapSource)element.GetValue(AssetProperty);

    public static void SetAsset(DependencyObject element, BitmapSource value)
        => element.SetValue(AssetProperty, value);

    public static double GetNominalDipSize(DependencyObject element)
        => (double)element.GetValue(NominalDipSizeProperty);

    public static void SetNominalDipSize(DependencyObject element, double value)
        => element.SetValue(NominalDipSizeProperty, value);

    public static string GetAvailablePixelSizes(DependencyObject element)
        => (string)element.GetValue(AvailablePixelSizesProperty);

    public static void SetAvailablePixelSizes(DependencyObject element, string value)
        => element.SetValue(AvailablePixelSizesProperty, value);

    /// <summary>
    /// Only the horizontal DPI drives size selection; the vertical DPI is used only when the bitmap
    /// is re-stamped.
    /// </summary>
    public static BitmapSource ResolveNativeBitmap(
        BitmapSource asset,
        DpiScale dpi,
        double nominalDipSize = 24,
        string? availablePixelSizes = null)
    {
        ArgumentNullException.ThrowIfNull(asset);

        var pixels = SelectPixelSize(
            nominalDipSize,
            dpi.PixelsPerInchX,
            availablePixelSizes);
        var source = ResolveNativeSource(
            asset,
            SourceUri(asset),
            pixels);

        return RetagDpi(
            source,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY);
    }

    internal static int SelectPixelSize(
        double nominalDipSize,
        double dpiX,
        string? availablePixelSizes = null)
    {
        if (!double.IsFinite(nominalDipSize) || nominalDipSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nominalDipSize));
        }

        if (!double.IsFinite(dpiX) || dpiX <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiX));
        }

        var pixelSizes = ParsePixelSizes(availablePixelSizes);
        // For example, 24 DIP at 144 DPI wants 36 pixels, which is in the default list and wins at
        // distance zero.
        var desiredPixels = nominalDipSize * dpiX / 96d;
        // Ties go to the smaller size: with sizes 24 and 32 and 28 pixels wanted, both are 4 away
        // and 24 is chosen. ParsePixelSizes never returns an empty list, so First cannot throw.
        return pixelSizes
            .OrderBy(size => Math.Abs(size - desiredPixels))
            .ThenBy(size => size)
            .First();
    }

    internal static double DeviceIndependentSize(int pixels, double dpi)
    {
        if (pixels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixels));
        }

        if (!double.IsFinite(dpi) || dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi));
        }

        // For example, 36 pixels at 144 DPI gives 24 DIP, the size WPF lays out for that bitmap.
        return pixels * 96d / dpi;
    }

    internal static BitmapSource RetagDpi(
        BitmapSource source,
        double dpiX,
        double dpiY)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (!double.IsFinite(dpiX) || dpiX <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiX));
        }

        if (!double.IsFinite(dpiY) || dpiY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiY));
        }

        if (source.Format.BitsPerPixel <= 0)
        {
            throw new NotSupportedException(
                "Exact-pixel icons require a concrete pixel format; received " +
                $"{source.Format}.");
        }

        // Bits are rounded up to whole bytes per row: 36 pixels at 32 bits per pixel gives (1152 +
        // 7) / 8 = 144 bytes.
        var stride = (
            source.PixelWidth * source.Format.BitsPerPixel + 7) / 8;
        var bytes = new byte[stride * source.PixelHeight];
        source.CopyPixels(bytes, stride, 0);

        // Copying the pixels into a new bitmap is how the DPI changes. The pixels stay identical,
        // but once the bitmap carries the monitor DPI, WPF's natural size for it is one device
        // pixel per source pixel.
        var retagged = BitmapSource.Create(
            source.PixelWidth,
            source.PixelHeight,
            dpiX,
            dpiY,
            source.Format,
            source.Palette,
            bytes,
            stride);
        // Freezing makes the bitmap read-only and lets it be used from other threads.
        retagged.Freeze();
        return retagged;
    }

    internal static string BuildVariantUri(
        string seedUri,
        int pixels)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(seedUri);
        if (pixels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixels));
        }

        // Only the first size folder is replaced; for example, ".../24/save.png" with 36 becomes
        // ".../36/save.png".
        var transformed = PixelFolderRegex().Replace(
            seedUri,
            _ => $"/{pixels}/",
            1);
        // An unchanged string means no folder matched, or the folder already held the requested
        // size. In that case the file-name form, such as "/24.png" at the end or before a query or
        // fragment, is tried next. If neither matches, the seed URI comes back unchanged.
        if (!string.Equals(transformed, seedUri, StringComparison.Ordinal))
        {
            return transformed;
        }

        return PixelFileRegex().Replace(
            seedUri,
            _ => $"/{pixels}.png",
            1);
    }

    private static void AssetChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        // Attaching the property to anything other than an Image is ignored.
        if (element is not Image image)
        {
            return;
        }

        // The first Asset change creates the state; later changes reuse it.
        States.GetValue(
            image,
            value => new ImageState(value))
            .SetAsset(args.NewValue as BitmapSource);
    }

    private static void GeometryChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        // No state exists until Asset is set, so size changes made before then are only stored and
        // take effect when the asset arrives.
        if (element is Image image &&
            States.TryGetValue(image, out var state))
        {
            state.Refresh();
        }
    }

    private static int[] ParsePixelSizes(string? value)
    {
        // NumberStyles.None rejects signs, decimal points and inner spaces, so such entries become
        // 0 and drop out. For example, "48, x, 24, 24" yields [24, 48].
        var sizes = (string.IsNullOrWhiteSpace(value) ? DefaultAvailablePixelSizes : value)
            .Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries |
                    StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(
                part,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsed)
                    ? parsed
                    : 0)
            .Where(size => size > 0)
            .Distinct()
            .Order()
            .ToArray();

        // If no valid size remains, the list falls back to 24 alone.
        return sizes.Length == 0 ? [24] : sizes;
    }

    private static BitmapSource ResolveNativeSource(
        BitmapSource seed,
        string? seedUri,
        int desiredPixels)
    {
        // A variant is accepted only if it decodes and is square at exactly the wanted size.
        // Otherwise the seed is used unscaled, and the Image is then sized from the seed's own
        // pixels.
        if (seedUri != null &&
            TryDecode(
                BuildVariantUri(seedUri, desiredPixels),
                out var variant) &&
            variant.PixelWidth == desiredPixels &&
            variant.PixelHeight == desiredPixels)
        {
            return variant;
        }

        return seed;
    }

    private static bool TryDecode(
        string uriText,
        out BitmapSource? source)
    {
        // Only successful decodes are cached, so a missing or broken variant is looked up again on
        // every render.
        if (DecodedSources.TryGetValue(uriText, out source))
        {
            return true;
        }

        try
        {
            var resource = Application.GetResourceStream(ToPackUri(uriText));
            if (resource is null)
            {
                source = null;
                return false;
            }

            // With OnLoad, the whole image is read before the stream is disposed at the end of
            // this block.
            using var stream = resource.Stream;
            var decoder = new PngBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            source = decoder.Frames[0];
            source.Freeze();

            // TryAdd keeps the first bitmap if two threads decode the same URI at once.
            DecodedSources.TryAdd(uriText, source);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                FileFormatException or
                IOException or
                InvalidOperationException or
                NotSupportedException or
                UriFormatException)
        {
            source = null;
            return false;
        }
    }

    private static Uri ToPackUri(string uriText)
    {
        if (Uri.TryCreate(
            uriText,
            UriKind.Absolute,
            out var absolute))
        {
            return absolute;
        }

        // Relative text is anchored at the application's pack root, so "icons/24/a.png" becomes a
        // pack URI ending in "/icons/24/a.png".
        var relative = uriText.StartsWith('/')
            ? uriText
            : "/" + uriText;
        return new Uri(
            "pack://application:,,," + relative,
            UriKind.Absolute);
    }

    /// <summary>
    /// Only a BitmapImage loaded from a URI provides a seed URI. Any other source skips the variant
    /// lookup and is used as it is.
    /// </summary>
    private static string? SourceUri(BitmapSource source)
        => source is BitmapImage { UriSource: { } uri }
            ? uri.OriginalString
            : null;

    [GeneratedRegex(
        @"/(?:16|18|20|24|26|30|32|36|40|42|48|54|60|72|84|96)/",
        RegexOptions.CultureInvariant)]
    private static partial Regex PixelFolderRegex();

    [GeneratedRegex(
        @"/(?:16|18|20|24|26|30|32|36|40|42|48|54|60|72|84|96)\.png(?=$|[?#])",
        RegexOptions.CultureInvariant)]
    private static partial Regex PixelFileRegex();

    /// <summary>
    /// Holds the per-Image render state. It keeps the asset and its URI between events and renders
    /// only while the Image is loaded.
    /// </summary>
    private sealed class ImageState
    {
        private readonly Image _image;
        private BitmapSource? _asset;
        private string? _assetUri;
        private bool _loaded;

        internal ImageState(Image image)
        {
            _image = image;
            _image.Loaded += Loaded;
            _image.Unloaded += Unloaded;
            _image.DpiChanged += DpiChanged;
            // Starting from IsLoaded lets an Image that is already in a live tree render on the
            // first SetAsset.
            _loaded = image.IsLoaded;
        }

        internal void SetAsset(BitmapSource? asset)
        {
            _asset = asset;
            _assetUri = asset is null ? null : SourceUri(asset);
            Refresh();
        }

        internal void Refresh()
        {
            if (!_loaded)
            {
                return;
            }

            if (_asset is null)
            {
                // Clearing the asset clears the image but leaves the Width and Height set by an
                // earlier Apply.
                _image.Source = null;
                return;
            }

            var dpi = VisualTreeHelper.GetDpi(_image);
            Apply(dpi);
        }

        private void Loaded(object sender, RoutedEventArgs args)
        {
            // The Image is re-rendered on load because it may now sit on a monitor with a
            // different DPI.
            _loaded = true;
            Refresh();
        }

        /// <summary>
        /// Unloading only stops rendering; the current Source stays in place.
        /// </summary>
        private void Unloaded(object sender, RoutedEventArgs args)
            => _loaded = false;

        private void DpiChanged(
            object sender,
            DpiChangedEventArgs args)
        {
            if (!_loaded)
            {
                return;
            }

            // Uses the DPI carried by the event rather than reading it again from the Image.
            Apply(args.NewDpi);
        }

        private void Apply(DpiScale dpi)
        {
            var pixels = SelectPixelSize(
                GetNominalDipSize(_image),
                dpi.PixelsPerInchX,
                GetAvailablePixelSizes(_image));
            var source = ResolveNativeSource(
                _asset!,
                _assetUri,
                pixels);
            source = RetagDpi(
                source,
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY);

            _image.Source = source;
            // SetCurrentValue changes the effective value without replacing bindings or local
            // values set on the Image.
            _image.SetCurrentValue(
                FrameworkElement.WidthProperty,
                DeviceIndependentSize(
                    source.PixelWidth,
                    dpi.PixelsPerInchX));
            _image.SetCurrentValue(
                FrameworkElement.HeightProperty,
                DeviceIndependentSize(
                    source.PixelHeight,
                    dpi.PixelsPerInchY));
            // Stretch.None, together with the matching DIP size and layout rounding, keeps WPF
            // from resampling the bitmap.
            _image.SetCurrentValue(
                Image.StretchProperty,
                Stretch.None);
            _image.SetCurrentValue(
                UIElement.SnapsToDevicePixelsProperty,
                true);
            _image.SetCurrentValue(
                FrameworkElement.UseLayoutRoundingProperty,
                true);
            RenderOptions.SetBitmapScalingMode(
                _image,
                BitmapScalingMode.Unspecified);
        }
    }
}
