/*
 * Loads the shell's stock warning icon once, on the first read of Source, through
 * SHGetStockIconInfo. It then builds a WPF bitmap from the icon handle and destroys the handle.
 * Freezing the shared bitmap lets any thread use it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SelveNex.Shell;

/// <summary>
/// The Windows warning icon (the shell's stock icon), as a frozen bitmap for ExactPixelIcon.
/// </summary>
internal static class MailNativeWarningIcon
{
    const uint WarningStockIcon = 78; // SIID_WARNING
    const uint IconFlag = 0x100; // SHGSI_ICON
    const uint LargeIconFlag = 0x0; // SHGSI_LARGEICON

    /// <summary>
    /// Lazy runs Load once; in its default thread-safe mode, concurrent first readers share one
    /// result.
    /// </summary>
    static readonly Lazy<BitmapSource> Icon = new(Load);

    internal static BitmapSource Source => Icon.Value;

    static BitmapSource Load()
    {
        // The size field must hold the struct's marshalled size before the call.
        var info = new StockIconInfo { Size = (uint)Marshal.SizeOf<StockIconInfo>() };
        // A failing HRESULT throws before there is any handle to free.
        Marshal.ThrowExceptionForHR(SHGetStockIconInfo(WarningStockIcon, IconFlag | LargeIconFlag, ref info));
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            // The handle is destroyed in finally, whether the conversion succeeded or threw.
            DestroyIcon(info.Icon);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StockIconInfo
    {
        public uint Size;
        public IntPtr Icon;
        public int SystemImageIndex;
        public int IconIndex;
        /// <summary>
        /// An inline buffer of 260 characters, matching the native structure's path field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Path;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetStockIconInfo(uint stockIconId, uint flags, ref StockIconInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool DestroyIcon(IntPtr icon);
}
