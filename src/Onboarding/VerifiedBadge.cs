/*
 * Draws a 60-pixel badge made of a gradient rosette seal with a white check mark. Show animates
 * the seal's scale, rotation and opacity on its composition visual. ShowCheck draws or hides the
 * check by animating its stroke dash offset. The check starts hidden, because its initial dash
 * offset shifts the dash off the path.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Numerics;
using SysMath = System.Math;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdevel.Onboarding;

internal sealed class VerifiedBadge : Grid
{
    /// <summary>
    /// Dash length in pixels. It is longer than the check path, which is about 9.1 plus 17.6,
    /// roughly 26.6 px, so one dash covers the whole mark.
    /// </summary>
    private const double CheckLength = 30;
    private readonly Grid seal;
    private readonly Path check;

    public VerifiedBadge()
    {
        Width = 60; Height = 60;
        // The negative margin lets the 66-pixel seal overflow the 60-pixel badge by 3 px on each
        // side.
        seal = new Grid { Width = 66, Height = 66, Margin = new Thickness(-3) };
        seal.Children.Add(new Path { Data = Rosette(33, 33, 33), Fill = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1),
            GradientStops = { new GradientStop { Color = Windows.UI.Color.FromArgb(255, 92, 115, 227), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 51, 69, 168), Offset = 1 } }
        } });
        Children.Add(seal);
        check = new Path
        {
            Data = Geometry("M21.2,30.4 L27.6,36.8 L39,23.4"),
            Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 3.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeDashArray = new DoubleCollection { CheckLength / 3.4, CheckLength / 3.4 },
            StrokeDashOffset = CheckLength / 3.4,
        };
        Children.Add(check);
        AutomationProperties.SetName(this, "Activated");
    }

    public void Show(bool shown, bool animated)
    {
        Visual visual = Obdevel.Controls.Motion.VisualOf(seal);
        // The pivot is the center of the 66-pixel seal, so scaling and rotating stay centered.
        visual.CenterPoint = new Vector3(33, 33, 0);
        // Hidden means 70 percent size, turned back 30 degrees and transparent; showing animates
        // all three over 0.45 s.
        Vector3 scale = shown ? Vector3.One : new Vector3(0.7f, 0.7f, 1);
        float rotation = shown ? 0 : -30;
        float opacity = shown ? 1 : 0;
        if (!animated)
        {
            visual.StopAnimation("Scale");
            visual.StopAnimation("RotationAngleInDegrees");
            visual.StopAnimation("Opacity");
            visual.Scale = scale;
            visual.RotationAngleInDegrees = rotation;
            visual.Opacity = opacity;
            return;
        }
        Compositor compositor = visual.Compositor;
        visual.StartAnimation("Scale", Obdevel.Controls.Motion.SmoothVector(compositor, scale, 0.45));
        visual.StartAnimation("RotationAngleInDegrees", Obdevel.Controls.Motion.SmoothScalar(compositor, rotation, 0.45));
        visual.StartAnimation("Opacity", Obdevel.Controls.Motion.SmoothScalar(compositor, opacity, 0.45));
    }

    public void ShowCheck(bool shown, bool animated)
    {
        // Converts the pixel length into stroke-thickness units, the same units the dash array
        // uses.
        double length = CheckLength / check.StrokeThickness;
        double target = shown ? 0 : length;
        if (!animated) { check.StrokeDashOffset = target; return; }
        // The draw always starts from the fully hidden offset, so showing replays the stroke from
        // its start. The dependent-animation flag is needed because StrokeDashOffset animates on
        // the UI thread.
        DoubleAnimation draw = new DoubleAnimation { From = length, To = target, Duration = TimeSpan.FromSeconds(0.4), EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 }, EnableDependentAnimation = true };
        Storyboard.SetTarget(draw, check);
        Storyboard.SetTargetProperty(draw, "StrokeDashOffset");
        Storyboard board = new Storyboard();
        board.Children.Add(draw);
        board.Begin();
    }

    internal static Geometry Rosette(double outer, double cx, double cy)
    {
        const int n = 8;
        const double depth = 0.16;
        PathFigure figure = new PathFigure { IsClosed = true, IsFilled = true };
        const int steps = n * 30;
        for (int i = 0; i <= steps; i++)
        {
            double a = i * 2 * SysMath.PI / steps;
            // The radius dips from outer by up to 16 percent n times per turn. With outer 33, the
            // peaks reach 33 and the valleys 27.72.
            double r = outer * (1 - depth * (1 - SysMath.Cos(n * a)) / 2);
            // Angle zero points straight up, and points advance clockwise on screen.
            Point point = new Point(cx + r * SysMath.Sin(a), cy - r * SysMath.Cos(a));
            // Using i up to and including steps returns to the start point, which closes the
            // outline with 240 segments, 30 per lobe.
            if (i == 0) { figure.StartPoint = point; } else { figure.Segments.Add(new LineSegment { Point = point }); }
        }
        PathGeometry geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Parses path markup text into a Geometry through the XAML type converter.
    /// </summary>
    internal static Geometry Geometry(string data) => (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);
}
