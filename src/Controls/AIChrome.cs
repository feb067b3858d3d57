/*
 * Builds the assistant's visual marks from provider settings: a provider logo loaded from an SVG
 * asset and recolored, diagonal gradient brushes whose shared RotateTransform can be animated, and
 * three Grid controls built on them. AIMark picks a static logo, a ring, a 3x3 square wave or a
 * cycling glyph from its Turns flag, the reduced-motion setting and the current provider, and
 * drives the frame-based variants with a DispatcherTimer. AIRing and AIBorder stroke shapes with
 * the gradient and spin it through storyboards. Every animation starts on Loaded and stops on
 * Unloaded, so it runs only while the element is in the tree. Raw SVG text is cached statically by
 * logo name.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Point = Windows.Foundation.Point;
using Obdevel.Onboarding;
using Obdevel.Platform.AI;
using Windows.Storage.Streams;

namespace Obdevel.Controls;

/// <summary>
/// Assistant branding helpers.
/// </summary>
internal static class AIChrome
{
    /// <summary>
    /// Raw SVG text keyed by logo name, filled on first load and kept for the process lifetime;
    /// recoloring happens per call, so one cached file serves every requested color.
    /// </summary>
    private static readonly Dictionary<string, string> Svgs = [];

    public static FrameworkElement Logo(string logo, double size, Windows.UI.Color color)
    {
        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = size,
            Height = size,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            IsHitTestVisible = false,
        };
        // Not awaited: the Image is returned empty and gets its Source once loading finishes, and
        // any exception leaves it blank.
        _ = Load(image, logo, size, color);
        return image;
    }

    // Recolor the monochrome provider mark on the way in; rasterize at 3x so
    // it stays crisp.
    private static async Task Load(Microsoft.UI.Xaml.Controls.Image image, string logo, double size, Windows.UI.Color color)
    {
        try
        {
            if (!Svgs.TryGetValue(logo, out var svg))
            {
                // The asset path is Assets/AI/<logo>.svg under the application base directory.
                svg = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "AI", logo + ".svg"));
                Svgs[logo] = svg;
            }
            // Alpha is dropped from the hex, e.g. R=255, G=128, B=0 gives "#FF8000"; transparency
            // is handled separately below.
            var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            // Every explicit hex fill, 3 to 8 digits, becomes the one target color, so
            // multi-colored marks turn monochrome.
            var colored = Regex.Replace(svg, @"fill=""#[0-9A-Fa-f]{3,8}""", @"fill=""" + hex + @"""");
            // With no hex fill left to replace, the color goes on every svg opening tag so the
            // shapes inherit it.
            if (!colored.Contains(@"fill=""#"))
            {
                colored = colored.Replace("<svg ", "<svg fill=\"" + hex + "\" ");
            }
            if (color.A < 255)
            {
                // Alpha is mapped to 0..1 with up to three decimals, e.g. A=128 gives 0.502;
                // swapping commas keeps a decimal point under cultures that format numbers with a
                // comma.
                colored = colored.Replace("<svg ", $"<svg fill-opacity=\"{color.A / 255.0:0.###}\" ".Replace(',', '.'));
            }

            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteString(colored);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching before the writer is disposed keeps disposal of the writer from
                // closing the stream the image still reads.
                writer.DetachStream();
            }
            // Rewinds the stream so the image source reads the SVG from its first byte.
            stream.Seek(0);
            // Rasterizes at three times the layout size, e.g. 15 becomes 45 by 45 pixels.
            var source = new SvgImageSource
            {
                RasterizePixelWidth = size * 3,
                RasterizePixelHeight = size * 3,
            };
            await source.SetSourceAsync(stream);
            image.Source = source;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The gradient runs from the top-left to the bottom-right of the target, and the rotation
    /// pivots it about its center in relative coordinates.
    /// </summary>
    public static LinearGradientBrush Gradient(Windows.UI.Color[] colors, RotateTransform rotation)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            RelativeTransform = rotation,
        };
        for (var i = 0; i < colors.Length; i++)
        {
            // Stops are evenly spaced, e.g. three colors land at 0, 0.5 and 1, and a single color
            // sits at 0.
            brush.GradientStops.Add(new GradientStop
            {
                Color = colors[i],
                Offset = colors.Length == 1 ? 0 : (double)i / (colors.Length - 1),
            });
        }
        return brush;
    }

    // Rotate the brush — not the element — so the colors sweep continuously as
    // if the ring were spinning.
    public static void Turn(FrameworkElement owner, RotateTransform rotation, double period)
    {
        // With reduced motion the brush keeps its current angle and no storyboard is created.
        if (Motion.ReducesMotion)
        {
            return;
        }
        // One counter-clockwise turn per period, repeating forever; it is flagged as a dependent
        // animation because it animates a brush transform.
        var spin = new DoubleAnimation { From = 0, To = -360, Duration = TimeSpan.FromSeconds(period), RepeatBehavior = RepeatBehavior.Forever };
        spin.EnableDependentAnimation = true;
        Storyboard.SetTarget(spin, rotation);
        Storyboard.SetTargetProperty(spin, nameof(RotateTransform.Angle));
        var story = new Storyboard { Children = { spin } };

        // Each load restarts the spin from 0 and each unload stops it.
        owner.Loaded += (_, _) => story.Begin();
        owner.Unloaded += (_, _) => story.Stop();
        // An owner that is already loaded will not raise Loaded until it is reloaded, so the spin
        // starts here.
        if (owner.IsLoaded)
        {
            story.Begin();
        }
    }
}

/// <summary>
/// The active assistant's mark, animated like the family's other loaders: ring
/// rotation for truecolor logos, a square wave for mono glyphs.
/// </summary>
internal sealed class AIMark : Grid
{
    /// <summary>
    /// Ten frames that grow and then shrink back, so the sequence loops without a jump; at 125 ms
    /// per frame a cycle lasts 1.25 s.
    /// </summary>
    private static readonly string[] Marks = ["·", "✢", "✳", "✶", "✻", "✽", "✻", "✶", "✳", "✢"];
    /// <summary>
    /// Fallback color for the logo and square wave when the constructor gets none.
    /// </summary>
    private readonly Windows.UI.Color ink = Ui.Primary;
    private readonly double size;
    private readonly Windows.UI.Color? color;
    /// <summary>
    /// Timer of the current frame-based variant; each Draw stops and replaces it.
    /// </summary>
    private DispatcherTimer? timer;
    private bool turns;
    public AIMark(bool turns = false, double size = 15, Windows.UI.Color? color = null)
    {
        this.size = size;
        this.color = color;
        Width = size;
        Height = size;
        IsHitTestVisible = false;
        Unloaded += (_, _) => timer?.Stop();
        // The timer resumes on load only while the mark is still set to turn.
        Loaded += (_, _) => { if (Turns) timer?.Start(); };
        // Assigning through the property performs the first Draw.
        Turns = turns;
    }

    public bool Turns
    {
        get => turns;
        // Every assignment rebuilds the content, even when the value is unchanged.
        set { turns = value; Draw(); }
    }

    private void Draw()
    {
        timer?.Stop();
        timer = null;
        Children.Clear();
        var provider = AISettings.Provider;
        var logo = AIProviders.Logo(provider);
        // The static case shows the logo, or a non-spinning ring when the provider has none; the
        // Ssh check comes before the logo check, so Ssh always gets the square wave when
        // animating.
        if (!turns || Motion.ReducesMotion)
        {
            Children.Add(logo is null
                ? new AIRing(turns: false, size: size)
                : AIChrome.Logo(logo, size, color ?? ink));
            return;
        }
        if (provider == AIProvider.Ssh)
        {
            Children.Add(SquareWave());
            return;
        }
        if (logo is not null)
        {
            var text = new TextBlock
            {
                FontSize = size * 1.05,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush(AIProviders.MarkColor(provider)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                IsTextScaleFactorEnabled = false,
                LineHeight = size,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            // The frame comes from the system clock rather than a counter, so timer jitter does
            // not drift it, e.g. TickCount64 = 1000 gives 1000 / 125 = 8 and index 8 % 10 = 8.
            void Set() => text.Text = Marks[(int)(Environment.TickCount64 / 125 % Marks.Length)];
            Set();
            Children.Add(text);
            Start(TimeSpan.FromSeconds(0.125), Set);
            return;
        }
        Children.Add(new AIRing(turns: true, size: size));
    }

    // A 3x3 wave sweeping the diagonals, thirty frames per second.
    private FrameworkElement SquareWave()
    {
        // Squares take 26% of the size, with gaps of half a square, e.g. size 15 gives 3.9-pixel
        // squares and 1.95-pixel gaps.
        var box = size * 0.26;
        var wave = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RowSpacing = box / 2,
            ColumnSpacing = box / 2,
        };
        var squares = new Microsoft.UI.Xaml.Shapes.Rectangle[3, 3];
        for (var i = 0; i < 3; i++)
        {
            wave.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wave.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                var square = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = box,
                    Height = box,
                    RadiusX = 1,
                    RadiusY = 1,
                    Fill = Ui.Brush(color ?? ink),
                };
                Grid.SetRow(square, row);
                Grid.SetColumn(square, column);
                wave.Children.Add(square);
                squares[row, column] = square;
            }
        }
        void Pulse()
        {
            var phase = Environment.TickCount64 / 1000.0;
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    // The offset grows along the anti-diagonal, from 0 at the bottom-left cell to
                    // 1 at the top-right, so each peak travels from the bottom-left to the
                    // top-right.
                    var offset = (column + (2 - row)) / 4.0;
                    // The level is a cosine mapped into 0..1 with a period of 1 / 1.1 s; squaring
                    // it below sharpens the peak, and opacity ranges from 0.16 to 0.96.
                    var level = (Math.Cos((phase * 1.1 - offset) % 1 * 2 * Math.PI) + 1) / 2;
                    squares[row, column].Opacity = 0.16 + 0.8 * level * level;
                }
            }
        }
        Pulse();
        Start(TimeSpan.FromSeconds(1 / 30.0), Pulse);
        return wave;
    }

    /// <summary>
    /// The timer is created stopped when the mark is not loaded; the Loaded handler starts it
    /// later.
    /// </summary>
    private void Start(TimeSpan interval, Action tick)
    {
        timer = new DispatcherTimer { Interval = interval };
        timer.Tick += (_, _) => tick();
        if (IsLoaded)
        {
            timer.Start();
        }
    }
}

/// <summary>
/// A gradient circle ring that optionally spins.
/// </summary>
internal sealed class AIRing : Grid
{
    public AIRing(bool turns = true, double size = 15)
    {
        Width = size;
        Height = size;
        IsHitTestVisible = false;
        // The center is 0.5, 0.5 because the brush transform works in relative coordinates.
        var rotation = new RotateTransform { CenterX = 0.5, CenterY = 0.5 };
        Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            StrokeThickness = 2.5 * size / 15,
            Stroke = AIChrome.Gradient(
                AIProviders.StrokeColors(AISettings.Provider),
                rotation),
        });
        if (turns)
        {
            AIChrome.Turn(this, rotation, period: 1.2);
        }
    }
}

/// <summary>
/// A gradient-stroked border that optionally spins its stroke — the assistant's
/// inline frame, laid over content without taking its input.
/// </summary>
internal sealed class AIBorder : Grid
{
    /// <summary>
    /// Shared by the gradient brush and the storyboard, so animating its angle spins the stroke
    /// colors.
    /// </summary>
    private readonly RotateTransform rotation = new() { CenterX = 0.5, CenterY = 0.5 };
    private readonly Border outline = new();
    private Storyboard? storyboard;
    private bool isAnimating;
    public AIBorder(double cornerRadius, bool isAnimating)
    {
        outline.CornerRadius = new CornerRadius(cornerRadius);
        outline.BorderThickness = new Thickness(1.5);
        outline.BorderBrush = AIChrome.Gradient(
            AIProviders.StrokeColors(AISettings.Provider),
            rotation);
        IsHitTestVisible = false;
        Children.Add(outline);
        // Each load re-applies the current state, so a spinning border resumes after being
        // reloaded.
        Loaded += (_, _) => Apply();
        Unloaded += (_, _) => storyboard?.Stop();
        IsAnimating = isAnimating;
    }

    public bool IsAnimating
    {
        get => isAnimating;
        set { isAnimating = value; Apply(); }
    }

    private void Apply()
    {
        if (isAnimating && !Motion.ReducesMotion)
        {
            // The storyboard is built once and reused by later toggles.
            if (storyboard is null)
            {
                var spin = new DoubleAnimation
                {
                    From = 0, To = -360, Duration = TimeSpan.FromSeconds(2.4),
                    RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true,
                };
                Storyboard.SetTarget(spin, rotation);
                Storyboard.SetTargetProperty(spin, nameof(RotateTransform.Angle));
                storyboard = new Storyboard { Children = { spin } };
            }
            // Loaded/Unloaded may never fire when the border mounts already
            // loaded, so start as well as rearm.
            if (IsLoaded)
            {
                storyboard.Begin();
            }
        }
        else
        {
            // Stopping also applies when reduced motion is on, and it returns the angle to its
            // unanimated value.
            storyboard?.Stop();
        }
    }
}
