/*
 * Shrinks an uploaded image so its longer side is at most 1600 px and re-encodes it, returning the
 * bytes with a MIME type and file extension. Process tries the GDI+ path first and falls back to
 * WIC when GDI+ throws anything other than InvalidDataException. The GDI+ path also rights the
 * image from its EXIF orientation tag. Both paths write PNG when the pixel format carries alpha
 * and quality-85 JPEG otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Torveto.Services;

/// <summary>
/// 图片预处理：长边最大 1600 px 等比缩放 + 重编码。
/// 主路径走 System.Drawing.Common 的 GDI+，失败时回退到 WIC。
/// </summary>
public static class ImageService
{
    /// <summary>
    /// Bound on the longer side in pixels; images already within it keep their size.
    /// </summary>
    public const int MaxDimension = 1600;
    /// <summary>
    /// Quality passed to both the GDI+ and WIC JPEG encoders.
    /// </summary>
    public const int JpegQuality = 85;

    /// <summary>
    /// Extension includes the leading dot, and MimeType always matches it.
    /// </summary>
    public sealed record Result(byte[] Bytes, string MimeType, string Extension);

    public static Result Process(byte[] raw)
    {
        // 主路径：System.Drawing.Common（GDI+）
        try
        {
            return ProcessWithGdi(raw);
        }
        catch (InvalidDataException)
        {
            // InvalidDataException from the GDI+ path, such as a missing JPEG encoder, reaches the
            // caller and is not retried through WIC.
            throw;
        }
        catch (Exception)
        {
            // Any other GDI+ failure gets a second attempt with WIC; WIC turns its own decode
            // errors into InvalidDataException with a user-facing message.
            return ProcessWithWic(raw);
        }
    }

    /// <summary>
    /// WIC 后备路径。缩放用 WPF 的 TransformedBitmap；
    /// 编码用 JpegBitmapEncoder，带透明度时用 PngBitmapEncoder。
    /// </summary>
    private static Result ProcessWithWic(byte[] raw)
    {
        System.Windows.Media.Imaging.BitmapSource src;
        try
        {
            using var ms = new MemoryStream(raw);
            // OnLoad reads all pixels during Create, so the frame stays usable after the using
            // block disposes ms.
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat |
                System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // Only the first frame is used, so a multi-frame file yields a single image.
            if (decoder.Frames.Count == 0)
                throw new InvalidDataException("图片无法解码");
            src = decoder.Frames[0]; // OnLoad 之后已经把像素读入内存，可以安全释放流
        }
        catch (InvalidDataException) { throw; }
        catch (Exception ex)
        {
            // Logs the technical reason, then throws a user-facing message, so callers only need
            // to catch InvalidDataException.
            App.LogInfo($"图片解码失败（GDI 和 WIC 都不认）: {ex.GetType().Name} - {ex.Message}");
            throw new InvalidDataException("这个图片格式暂不支持，请另存为 JPG 或 PNG 再试");
        }

        // 长边超过 1600 就等比缩小
        double scale = Math.Min(MaxDimension / (double)src.PixelWidth, MaxDimension / (double)src.PixelHeight);
        // For a 4000×3000 image, scale = min(0.4, 0.533) = 0.4, giving 1600×1200; for 1000×800 it
        // is 1.6, and the image is left untouched.
        if (scale < 1.0)
        {
            var tb = new System.Windows.Media.Imaging.TransformedBitmap(
                src,
                new System.Windows.Media.ScaleTransform(scale, scale));
            // Freezing makes the transformed bitmap read-only before the encoder uses it.
            tb.Freeze();
            src = tb;
        }

        // 带透明度的格式编成 PNG（保留 alpha），其他一律 JPEG 85
        string fmt = src.Format.ToString();
        // Alpha is detected from the pixel format's name, unlike the GDI path, which compares
        // PixelFormat values.
        bool hasAlpha = fmt.Contains("Argb") || fmt.Contains("Rgba", StringComparison.OrdinalIgnoreCase)
                     || fmt.Contains("Bgra", StringComparison.OrdinalIgnoreCase);

        using var outMs = new MemoryStream();
        if (!hasAlpha)
        {
            var jpg = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = JpegQuality };
            jpg.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            jpg.Save(outMs);
            return new Result(outMs.ToArray(), "image/jpeg", ".jpg");
        }
        else
        {
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            png.Save(outMs);
            return new Result(outMs.ToArray(), "image/png", ".png");
        }
    }

    /// <summary>
    /// 主路径：走 System.Drawing.Common 的 GDI+ 栈。
    /// 按 EXIF 方向转正，长边超过 1600 时等比缩小，再编码为 JPEG 或 PNG。
    /// </summary>
    private static Result ProcessWithGdi(byte[] raw)
    {
        // Decodes a throwaway Bitmap and touches Width so an unreadable input throws here and
        // Process switches to WIC.
        using var probeMs = new MemoryStream(raw);
        using var probe = new Bitmap(probeMs);
        _ = probe.Width;

        // A second stream is used because GDI+ needs the source stream open for the image's whole
        // lifetime; the using declaration keeps it open until the method returns.
        using var imageMs = new MemoryStream(raw);
        using var src = System.Drawing.Image.FromStream(imageMs);

        // 读 EXIF Orientation (0x0112)，按其把图转正
        int orient = GetExifOrientation(src);

        // ApplyExifOrientation always returns a clone, so disposing both src and oriented is
        // correct.
        using var oriented = ApplyExifOrientation(src, orient);

        // Alpha is decided from the rotated original, so the 32bpp ARGB canvas created for
        // resizing does not switch the output to PNG.
        bool hasAlpha = oriented.PixelFormat == PixelFormat.Format32bppArgb
                     || oriented.PixelFormat == PixelFormat.Format64bppArgb
                     || oriented.PixelFormat == PixelFormat.Format32bppPArgb;

        Image toSave = oriented;
        Bitmap? resized = null;
        try
        {
            if (oriented.Width > MaxDimension || oriented.Height > MaxDimension)
            {
                double scale = Math.Min(MaxDimension / (double)oriented.Width,
                                        MaxDimension / (double)oriented.Height);
                // A 4000×3000 image gives scale 0.4 and a 1600×1200 canvas; Math.Max keeps a very
                // thin image at least 1 px wide or tall.
                int w = Math.Max(1, (int)(oriented.Width  * scale));
                int h = Math.Max(1, (int)(oriented.Height * scale));
                resized = new Bitmap(w, h);
                using var g = Graphics.FromImage(resized);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(oriented, 0, 0, w, h);
                toSave = resized;
            }

            using var outMs = new MemoryStream();
            if (hasAlpha)
            {
                // 带透明度才用 PNG
                toSave.Save(outMs, ImageFormat.Png);
                return new Result(outMs.ToArray(), "image/png", ".png");
            }

            // JPEG 强制转 24bpp RGB（PNG 原图经常是 indexed 8bpp palette，直接 save JPEG 会抛出 index outside bounds）
            Bitmap? rgb = null;
            Image jpegSrc = toSave;
            // A resized canvas is 32bpp ARGB, so after resizing the JPEG branch always goes
            // through this 24bpp copy.
            if (toSave.PixelFormat != PixelFormat.Format24bppRgb &&
                toSave.PixelFormat != PixelFormat.Format32bppRgb)
            {
                rgb = new Bitmap(toSave.Width, toSave.Height, PixelFormat.Format24bppRgb);
                using var g = Graphics.FromImage(rgb);
                g.DrawImage(toSave, 0, 0, toSave.Width, toSave.Height);
                jpegSrc = rgb;
            }
            try
            {
                // Looks up the JPEG codec by format GUID, because a quality setting needs an
                // explicit encoder.
                var info = ImageCodecInfo.GetImageEncoders()
                    .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid)
                    ?? throw new InvalidDataException("找不到 JPEG 编码器");
                using var p = new EncoderParameters(1);
                p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)JpegQuality);
                jpegSrc.Save(outMs, info, p);
                return new Result(outMs.ToArray(), "image/jpeg", ".jpg");
            }
            finally
            {
                rgb?.Dispose();
            }
        }
        finally
        {
            // Runs after the result bytes have been copied out, so disposing the resized canvas
            // does not affect them.
            resized?.Dispose();
        }
    }

    /// <summary>
    /// 从 JPEG 的 EXIF 段读 Orientation tag (0x0112)。
    /// 0=unknown, 1=normal, 2=mirror horizontal, 3=rotate 180,
    /// 4=mirror vertical, 5=mirror horizontal+rotate 270 CW, 6=rotate 90 CW,
    /// 7=mirror horizontal+rotate 90 CW, 8=rotate 270 CW.
    /// </summary>
    private static int GetExifOrientation(System.Drawing.Image img)
    {
        try
        {
            // PropertyItems can throw ArgumentException on some images, and the catch below
            // handles that case.
            foreach (var p in img.PropertyItems)
            {
                if (p.Id == 0x0112 /* PropertyTagOrientation */)
                {
                    byte[]? v = p.Value;
                    if (v != null && v.Length > 0)
                        return BitConverter.ToUInt16(p.Value!, 0);
                }
            }
        }
        catch (ArgumentException) { /* 无 EXIF */ }
        // With no tag, an empty value or an ArgumentException, the image is treated as normal (1)
        // and not rotated.
        return 1;
    }

    private static System.Drawing.Image ApplyExifOrientation(System.Drawing.Image src, int orientation)
    {
        // Values outside 2–8, including 0 and 1, still return a clone, so the caller owns a
        // separate image in every case.
        if (orientation < 2 || orientation > 8) return (System.Drawing.Image)src.Clone();

        var bmp = (System.Drawing.Image)src.Clone();
        switch (orientation)
        {
            case 2: bmp.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
            case 3: bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            case 4: bmp.RotateFlip(RotateFlipType.Rotate180FlipX); break;
            case 5: bmp.RotateFlip(RotateFlipType.Rotate90FlipX); break;
            case 6: bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
            case 7: bmp.RotateFlip(RotateFlipType.Rotate270FlipX); break;
            case 8: bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
        }
        // 像素已经转正：去掉复制过来的方向标签，免得看图软件再转一次
        try { bmp.RemovePropertyItem(0x0112); } catch (ArgumentException) { }
        return bmp;
    }
}
