using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json.Nodes;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Obdevel.Platform.AI;

/// <summary>
/// A picture referenced from an email. The email's `photo` key holds <see cref="Reference"/>; the
/// picture itself travels as a separate multipart part listed under that reference in `assets`.
/// </summary>
internal sealed record WelrobexPicture(string Reference, byte[] Jpeg)
{
    /// <summary>
    /// Keep pictures small: the longest edge is scaled down to this.
    /// </summary>
    private const double LongestSide = 1_568.0;

    private const double ShortestSide = 280;

    /// <summary>
    /// Downscales to <see cref="LongestSide"/> on the longest edge and JPEG-encodes. Nothing goes to disk.
    /// </summary>
    /// <returns>Null when the bytes don't decode (corrupt, or a format Windows has no codec for).</returns>
    public static async Task<WelrobexPicture?> Make(byte[] data)
    {
        try
        {
            using var source = new InMemoryRandomAccessStream();
            _ = await source.WriteAsync(data.AsBuffer());
            // The decoder reads from the current position, which WriteAsync left at the end.
            source.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(source);
            // Oriented sizes are used so that the longest and shortest sides are judged as the
            // picture will be displayed after EXIF rotation.
            var width = (double)decoder.OrientedPixelWidth;
            var height = (double)decoder.OrientedPixelHeight;

            // The whole image, scaled so its longest side fits; but never with the shortest side under the
            // floor, unless the image is so thin that the floor would take more pixels than a LongestSide square.
            var scale = Math.Min(1d, LongestSide / Math.Max(width, height));
            // The floor can raise the scale above 1 and enlarge the image. For example, 4000×200
            // gives 1568/4000 = 0.392 and a short side of 78.4, so the scale becomes 280/78.4 ×
            // 0.392 = 1.4, giving 5600×280. If the short side already clears 280, the first scale
            // stands.
            scale = Math.Max(scale, ShortestSide / Math.Min(width * scale, height * scale) * scale);
            scale = Math.Min(scale, LongestSide / Math.Sqrt(width * height));

            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };

            // The pixels are brought to a format and alpha mode the JPEG encoder takes.
            var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);

            using var destination = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, destination);

            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();

            var jpeg = new byte[destination.Size];

            // The encoder leaves the position at the end, so it is rewound before the bytes are
            // read back.
            destination.Seek(0);
            _ = await destination.ReadAsync(jpeg.AsBuffer(), (uint)jpeg.Length, InputStreamOptions.None);

            // The reference is unique per call, so two emails never share an `assets` key, even
            // when they carry identical bytes.
            return new WelrobexPicture("img-" + Guid.NewGuid().ToString().ToUpperInvariant(), jpeg);
        }
        catch
        {
            // Any failure in decoding or encoding is reported as null, so the caller sends the
            // email without a photo.
            return null;
        }
    }
}

/// <summary>
/// WELROBEX is typesafe.ai's question-answering service. A request carries <c>state</c> and
/// <c>questions</c>, the latter question_id -&gt; { type, instructions, criteria }. For sorting that's a
/// <c>choice</c> per email whose criteria are the user's groups. Pictures go as JPEG parts of a
/// multipart request, each named in <c>assets</c> under the reference an email's <c>photo</c> carries.
/// </summary>
internal static partial class Welrobex
{
    /// <summary>A refusal from Welrobex: its status and the start of its reply.</summary>
    public sealed class Failure(int status, string reply) : Exception($"Welrobex returned an error ({status}). {reply}".Trim());

    /// <summary>
    /// Where the user gets an API key.
    /// </summary>
    public static readonly Uri ConsoleUrl = new("https://console.typesafe.ai/");

    public const string KeyAccount = "typesafe-api-key";

    public const string EnabledKey = "welrobexSortsMail";
    public const string LooksAtPhotosKey = "welrobexLooksAtPhotos";

    private const string Model = "welrobex-latest";

    private static readonly Uri Endpoint = new("https://api.typesafe.ai/v1/systemone");
    private static readonly HttpClient Http = new();

    public static bool IsEnabled => AppSettings.GetBool(EnabledKey, true);
    /// <summary>
    /// In screenshot mode no key is ever read, and the setter below never writes one.
    /// </summary>
    public static string? ApiKey => ScreenshotMode.IsOn ? null : Keychain.Get(KeyAccount) is { Length: > 0 } key ? key : null;

    public static void SetApiKey(string key)
    {
        if (!ScreenshotMode.IsOn) Keychain.Set(KeyAccount, key);
    }

    /// <summary>
    /// One request. Returns the reply's <c>answers</c> object, or an empty one when the reply has none.
    /// A status other than 200 throws <see cref="Failure"/> with the start of the reply.
    /// </summary>
    public static async Task<JsonObject> Ask(JsonObject state, JsonObject questions, IReadOnlyList<WelrobexPicture> pictures, string key, CancellationToken cancel = default)
    {
        var body = new JsonObject
        {
            ["model"] = Model,
            ["state"] = state,
            ["questions"] = questions,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);

        request.Headers.Authorization = new("Bearer", key);
        request.Headers.Add("TypeSafe-Danger-Zone-Images", "true");

        switch (pictures.Count)
        {
            case 0:
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                break;
            default:
                // With pictures the request is multipart/form-data: the JSON goes as the `request` part,
                // `assets` maps each picture's reference to the part that carries it, and each picture is
                // its own JPEG part.
                var assets = new JsonObject();

                for (var i = 0; i < pictures.Count; i++)
                {
                    // The part name here must match the name given to the JPEG part below. Both
                    // use the picture's index in the list.
                    assets[pictures[i].Reference] = new JsonObject
                    {
                        ["type"] = "image",
                        ["part"] = $"picture{i}",
                    };
                }

                body["assets"] = assets;

                // A random boundary keeps the separator from appearing by chance inside the JSON
                // or the JPEG bytes.
                var form = new MultipartFormDataContent($"obdevel-{Guid.NewGuid()}");

                form.Add(new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), "request");

                for (var i = 0; i < pictures.Count; i++)
                {
                    var part = new ByteArrayContent(pictures[i].Jpeg);

                    part.Headers.ContentType = new("image/jpeg");
                    form.Add(part, $"picture{i}", $"picture{i}.jpg");
                }

                request.Content = form;
                break;
        }

        // A generous cap bounds a hang; pictures get longer.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        // The linked source cancels on the caller's token or on the cap, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(pictures.Count == 0 ? 30 : 60));

        using var response = await Http.SendAsync(request, timeout.Token);

        var reply = await response.Content.ReadAsStringAsync(timeout.Token);

        // Only the first 200 characters of the reply go into the exception, which keeps a large
        // error page out of logs and messages.
        if (response.StatusCode != HttpStatusCode.OK) throw new Failure((int)response.StatusCode, reply.Length > 200 ? reply[..200] : reply);

        // A missing or malformed `answers` means no answer, not a crash.
        return JsonNode.Parse(reply) is JsonObject envelope && envelope["answers"] is JsonObject answers ? answers : [];
    }

    /// <summary>
    /// This is the per-email JSON the service reads. `photo` is set only when a picture exists, and
    /// its value must match a key in `assets`.
    /// </summary>
    private static JsonObject Entry(ClassifierEmail email)
    {
        var entry = new JsonObject
        {
            ["from"] = email.From,
            ["subject"] = email.Subject,
            ["preview"] = email.Preview,
            ["from_automated_address"] = email.FromAutomatedAddress,
            ["sent_to_mailing_list"] = email.SentToMailingList,
        };

        if (email.Photo is { } picture)
        {
            entry["photo"] = picture.Reference;
        }

        return entry;
    }

    /// <summary>
    /// Picks a group for each email and returns its id, or null where there's no answer. Answers come
    /// back as group names, which are mapped to ids; a name used twice maps to its first group.
    /// </summary>
    public static async Task<List<string?>> Sort(IReadOnlyList<ClassifierEmail> emails, IReadOnlyList<TriageGroup> groups, string key, CancellationToken cancel = default)
    {
        // The result always has one entry per email, in the same order. With no emails or no
        // groups there is nothing to ask, so no request is sent.
        if (emails.Count == 0 || groups.Count == 0) return [.. emails.Select(_ => (string?)null)];

        var ids = new Dictionary<string, string>();

        // TryAdd keeps the first id for a repeated name, matching the first-wins criteria below.
        foreach (var group in groups) ids.TryAdd(group.Name, group.Id);

        // One choice question per email, its criteria the groups that email may go to.
        var questions = new JsonObject();

        for (var e = 0; e < emails.Count; e++)
        {
            // A name already listed keeps its first group's criteria.
            var criteria = new JsonObject();

            // Each email may offer a subset of the groups, so the criteria can differ from one
            // question to the next.
            foreach (var group in emails[e].Options(groups))
            {
                if (!criteria.ContainsKey(group.Name)) criteria[group.Name] = group.Criteria;
            }

            // Question ids are `e` plus the email's position. The answers are looked up by the
            // same ids, so the order of `emails` must not change between here and there.
            questions[$"e{e}"] = new JsonObject
            {
                ["type"] = "choice",
                ["instructions"] = new JsonObject
                {
                    ["question"] = "Which group does `email` belong in?",
                    ["email"] = Entry(emails[e]),
                },
                ["criteria"] = criteria,
            };
        }

        // Only emails with a photo contribute a picture. Each entry's `photo` reference ties that
        // email to its part, so list order doesn't need to line up with email order.
        var answers = await Ask([], questions, [.. emails.Select(e => e.Photo).OfType<WelrobexPicture>()], key, cancel);

        // A missing answer, a missing `choice`, or a name that isn't one of the groups gives null
        // for that email.
        return [.. emails.Select((_, i) => answers[$"e{i}"]?["choice"]?.GetValue<string>() is { } name ? ids.GetValueOrDefault(name) : null)];
    }

    /// <summary>
    /// Asks, per email, whether it is the kind described; null where there's no clear answer. Photos are
    /// left out.
    /// </summary>
    public static async Task<List<bool?>> Judge(IReadOnlyList<ClassifierEmail> emails, string description, string key, CancellationToken cancel = default)
    {
        var questions = new JsonObject();

        for (var e = 0; e < emails.Count; e++)
        {
            questions[$"e{e}"] = new JsonObject
            {
                ["type"] = "choice",
                ["instructions"] = new JsonObject
                {
                    ["question"] = $"Is `email` this kind of email: {description}?",
                    ["email"] = Entry(emails[e] with { Photo = null }),
                },
                ["criteria"] = new JsonObject { ["Yes"] = $"It is: {description}.", ["No"] = $"It isn't: {description}." },
            };
        }

        var answers = await Ask([], questions, [], key, cancel);

        // Any reply other than exactly "Yes" or "No" gives null.
        return [.. emails.Select((_, i) => answers[$"e{i}"]?["choice"]?.GetValue<string>() switch { "Yes" => true, "No" => false, _ => (bool?)null })];
    }

    /// <summary>
    /// The Settings test button's request, one email: proves the key without touching settings.
    /// </summary>
    public static Task Test(string key) => Sort([new("Sam <sam@example.com>", "Lunch tomorrow?", "Are you free at noon?", false, false)], TriageGroup.Defaults, key);
}
