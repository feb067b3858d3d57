using System;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Onboarding;

/// <summary>
/// A button with no look of its own: its template is only its content, and it tells `Draw`
/// how it stands (hovering, pressed, enabled) on every change, so the caller paints the face.
/// </summary>
internal class PlainButton : Button
{
    const string Bare =
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">"
        + "<ContentPresenter Content=\"{TemplateBinding Content}\" ContentTemplate=\"{TemplateBinding ContentTemplate}\""
        + " Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\""
        + " BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"{TemplateBinding CornerRadius}\""
        + " Padding=\"{TemplateBinding Padding}\" HorizontalContentAlignment=\"{TemplateBinding HorizontalContentAlignment}\""
        + " VerticalContentAlignment=\"{TemplateBinding VerticalContentAlignment}\"/></ControlTemplate>";

    static ControlTemplate? bare;
    readonly bool pressable, highlightsOnHover, highlightOnPress, animated, hoverScales, lift;
    bool hovering;

    /// <summary>Paints the face: hovering, pressed, enabled.</summary>
    public Action<bool, bool, bool>? Draw { get; set; }

    /// <param name="pointer">The hand cursor over it (also asked for as `clickable` and `pin`).</param>
    /// <param name="centering">Its content centred rather than filling it.</param>
    /// <param name="animated">Dims a little on hover and more on press, easing between.</param>
    /// <param name="hoverScales">Grows slightly under the pointer.</param>
    /// <param name="focus">Takes keyboard focus.</param>
    /// <param name="highlightsOnHover">A faint fill under the pointer.</param>
    /// <param name="focusRing">Shows the system focus ring.</param>
    /// <param name="round">Round ends.</param>
    /// <param name="pressable">Tells Draw when it is pressed.</param>
    /// <param name="padding">The usual button padding around its content.</param>
    /// <param name="enabled">Starts enabled.</param>
    /// <param name="bordered">A hairline border.</param>
    /// <param name="highlightOnPress">A fill while pressed.</param>
    /// <param name="lift">Rises a little under the pointer.</param>
    /// <param name="pillBackground">A faint pill-shaped fill.</param>
    public PlainButton(bool pointer = false, bool clickable = false, bool pin = false, bool centering = false,
        bool animated = false, bool hoverScales = false, bool focus = true, bool highlightsOnHover = false,
        bool focusRing = true, bool round = false, bool pressable = true, bool padding = false, bool enabled = true,
        bool bordered = false, bool highlightOnPress = false, bool lift = false, bool pillBackground = false)
    {
        Template = bare ??= (ControlTemplate)XamlReader.Load(Bare);
        Background = Ui.Brush(pillBackground ? Ui.White(0.08) : Colors.Transparent);
        BorderThickness = new Thickness(bordered ? 1 : 0);
        BorderBrush = Ui.Brush(Ui.White(0.12));
        Padding = padding ? new Thickness(11, 5, 11, 6) : new Thickness(0);
        MinWidth = 0;
        MinHeight = 0;
        HorizontalContentAlignment = centering ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        VerticalContentAlignment = centering ? VerticalAlignment.Center : VerticalAlignment.Stretch;
        IsTabStop = focus;
        UseSystemFocusVisuals = focusRing;
        IsEnabled = enabled;
        if (pointer || clickable || pin) HandCursor();
        if (round || pillBackground) SizeChanged += (_, e) => CornerRadius = new CornerRadius(Math.Min(e.NewSize.Width, e.NewSize.Height) / 2);
        if (animated) OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.15) };
        if (hoverScales) ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.15) };
        if (lift) TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.15) };
        (this.pressable, this.highlightsOnHover, this.highlightOnPress, this.animated, this.hoverScales, this.lift)
            = (pressable, highlightsOnHover, highlightOnPress, animated, hoverScales, lift);

        Loaded += (_, _) => Redraw();
        IsEnabledChanged += (_, _) => Redraw();
        PointerEntered += (_, _) => { hovering = true; Redraw(); };
        PointerExited += (_, _) => { hovering = false; Redraw(); };
        PointerCaptureLost += (_, _) => Redraw();
        // Button marks presses handled, so these listen to handled ones too.
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => Redraw()), true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => Redraw()), true);
    }

    /// <summary>Corners of `radius` and a width of `preferredWidth`, as a switch's track has.</summary>
    public PlainButton(int radius, int preferredWidth) : this()
    {
        CornerRadius = new CornerRadius(radius);
        Width = preferredWidth;
    }

    /// <summary>The hand cursor over it.</summary>
    public void HandCursor() => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);

    /// <summary>Paints it again as it stands now.</summary>
    public void Redraw()
    {
        var pressed = pressable && IsPressed;
        if (highlightsOnHover || highlightOnPress)
            Background = Ui.Brush(highlightOnPress && pressed ? Ui.White(0.12) : highlightsOnHover && hovering ? Ui.White(0.06) : Colors.Transparent);
        if (animated) Opacity = pressed ? 0.6 : hovering ? 0.8 : 1;
        if (hoverScales) { CenterPoint = new Vector3((float)ActualWidth / 2, (float)ActualHeight / 2, 0); Scale = hovering ? new Vector3(1.03f, 1.03f, 1) : Vector3.One; }
        if (lift) Translation = hovering ? new Vector3(0, -2, 0) : Vector3.Zero;
        Draw?.Invoke(hovering, pressed, IsEnabled);
    }
}
