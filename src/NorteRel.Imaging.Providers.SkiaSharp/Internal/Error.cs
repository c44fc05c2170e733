/*
 * Builds NotSupportedException objects whose messages fill a Resources format string with the
 * rejected resize mode or output format; callers throw the returned exception themselves.
 */
using NorteRel.Imaging.Abstractions;

namespace NorteRel.Imaging.Providers.SkiaSharp.Internal;

internal static class Error
{
    public static NotSupportedException ResizeMode_NotSupported(ResizeMode mode)
    {
        var message = string.Format(Resources.ResizeMode_NotSupported, mode);
        return new NotSupportedException(message);
    }

    public static NotSupportedException OutputFormat_NotSupported(ImageFormat format)
    {
        var message = string.Format(Resources.OutputFormat_NotSupported, format);
        return new NotSupportedException(message);
    }
}
