using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Obdevel.Platform;

/// <summary>
/// A picture for a signature: its bytes, the size it is shown at and, when it
/// came from the web, the address it was taken from.
/// </summary>
internal sealed record SignaturePicture
{
    public SignaturePicture(byte[] Data, double Width, double Height, string WebAddress)
    {
        this.Data = Data;
        this.Width = Width;
        this.Height = Height;
        this.WebAddress = WebAddress;
    }

    public byte[] Data { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public string WebAddress { get; init; }

    public void Deconstruct(out byte[] Data, out double Width, out double Height, out string WebAddress)
    {
        Data = this.Data;
        Width = this.Width;
        Height = this.Height;
        WebAddress = this.WebAddress;
    }

    /// <summary>
    /// One client is shared by every download; the 15 second timeout surfaces as an exception and
    /// becomes the connection failure below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<SignaturePicture> FromWeb(string typed)
    {
        var text = typed.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http"))
        {
            throw new SignatureImport.Failure("That isn't a web address.");
        }
        HttpResponseMessage reply;
        try
        {
            reply = await Http.GetAsync(url);
        }
        catch (Exception)
        {
            // Any failure to reach the server, including the timeout, ends in this one message;
            // the exception itself is not shown.
            throw new SignatureImport.Failure("The picture couldn't be downloaded. Check the address and your connection.");
        }
        if (!reply.IsSuccessStatusCode)
        {
            throw new SignatureImport.Failure("The picture couldn't be downloaded (" + (int)reply.StatusCode + ").");
        }
        // The whole body is read before the size is checked.
        var data = await reply.Content.ReadAsByteArrayAsync();
        // Pictures over five million bytes are refused outright rather than shrunk.
        if (data.Length > 5000000)
        {
            throw new SignatureImport.Failure("That picture is too large for a signature.");
        }
        // A null from Made means the bytes could not be decoded as a picture, which is reported
        // differently from a failed download.
        return await Made(data, url.AbsoluteUri) ?? throw new SignatureImport.Failure("That address isn't a picture.");
    }

    /// <summary>
    /// Measures a picture and rescales it to fit a signature.
    ///
    /// Returns null when the data isn't a picture at all, so that a bad file can
    /// be told apart from one that is simply large or unusual and still usable.
    /// </summary>
    public static async Task<SignaturePicture> Made(
        byte[] data,
        string webAddress = null,
        double maxWidth = 320,
        double maxHeight = 160)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Oriented sizes are used so a picture rotated by its EXIF data is measured the way it
            // will be shown.
            var pixelWidth = (double)decoder.OrientedPixelWidth;
            var pixelHeight = (double)decoder.OrientedPixelHeight;
            if (pixelWidth < 1 || pixelHeight < 1)
            {
                return null;
            }

            // The ratio is capped at 1, so a small picture is never enlarged. A 1000 by 500
            // picture in 320 by 160 gives min(0.32, 0.32) = 0.32 and is shown at 320 by 160.
            var ratio = Math.Min(1, Math.Min(maxWidth / pixelWidth, maxHeight / pixelHeight));
            // Rounding could reach zero for a very thin picture, so each side is kept at least 1.
            var shownWidth = Math.Max(1, Math.Round(pixelWidth * ratio));
            var shownHeight = Math.Max(1, Math.Round(pixelHeight * ratio));

            var isJpeg = decoder.DecoderInformation.CodecId == BitmapDecoder.JpegDecoderId;
            var isPng = decoder.DecoderInformation.CodecId == BitmapDecoder.PngDecoderId;

            // A JPEG or PNG that is already as small as we want to show it keeps
            // its original bytes instead of being re-encoded.
            var renderWidth = (uint)Math.Min(pixelWidth, shownWidth * 2);
            // Pixels are kept at up to twice the shown size for sharp display on high-density
            // screens; the 320 by 160 example renders at 640 by 320.
            var renderHeight = (uint)Math.Min(pixelHeight, shownHeight * 2);
            // Both render sides reach the full pixel size only when the picture is no larger than
            // twice its shown size.
            if ((isJpeg || isPng) && renderWidth >= pixelWidth && renderHeight >= pixelHeight)
            {
                return new SignaturePicture(data, shownWidth, shownHeight, webAddress);
            }

            using var pixels = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform
                {
                    ScaledWidth = renderWidth,
                    ScaledHeight = renderHeight,
                    InterpolationMode = BitmapInterpolationMode.Fant,
                },
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);
            using var encoded = new InMemoryRandomAccessStream();
            // A JPEG stays a JPEG; everything else becomes a PNG.
            var encoder = await BitmapEncoder.CreateAsync(
                isJpeg ? BitmapEncoder.JpegEncoderId : BitmapEncoder.PngEncoderId,
                encoded);
            encoder.SetSoftwareBitmap(pixels);
            await encoder.FlushAsync();
            var bytes = new byte[encoded.Size];
            encoded.Seek(0);
            await encoded.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            return new SignaturePicture(bytes, shownWidth, shownHeight, webAddress);
        }
        catch (Exception)
        {
            // Any decode or encode failure is treated as "not a picture", so callers see null
            // rather than an exception.
            return null;
        }
    }
}
