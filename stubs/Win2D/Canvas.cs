// Stand-in for Win2D (Microsoft.Graphics.Canvas, .Brushes, .Geometry), which NuGet does not serve here:
// only the members src/Platform/AppIcon.cs calls. There is no renderer behind it: CanvasDevice.GetSharedDevice
// throws, so AppIcon's own fallback runs (Apply keeps the shipped icon) and nothing else here is reached.
using System;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;
using Windows.Graphics.Effects;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    public interface ICanvasResourceCreator { }

    public interface ICanvasImage : IGraphicsEffectSource { }

    public enum CanvasBitmapFileFormat { Png }

    public sealed class CanvasDevice : ICanvasResourceCreator
    {
        /// <summary>
        /// Win2D returns one device shared across callers, while this stub has no device to return.
        /// </summary>
        public static CanvasDevice GetSharedDevice() =>
            throw new NotSupportedException("Win2D is not part of this build.");
    }

    public sealed class CanvasActiveLayer : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class CanvasRenderTarget : ICanvasImage, IDisposable
    {
        public CanvasRenderTarget(ICanvasResourceCreator creator, float width, float height, float dpi) { }
        public CanvasDrawingSession CreateDrawingSession() => new();
        /// <summary>
        /// Nothing is written to the stream here, while Win2D encodes the target's pixels into it
        /// in the given format.
        /// </summary>
        public Task SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat format) => Task.CompletedTask;
        public void Dispose() { }
    }

    public sealed class CanvasCommandList : ICanvasImage, IDisposable
    {
        public CanvasCommandList(ICanvasResourceCreator creator) { }
        public CanvasDrawingSession CreateDrawingSession() => new();
        public void Dispose() { }
    }

    public sealed class CanvasDrawingSession : IDisposable
    {
        /// <summary>
        /// Always null in this stub; in Win2D it is the device the session draws with.
        /// </summary>
        public CanvasDevice Device { get; } = null!;
        public void Clear(Color color) { }
        /// <summary>
        /// The layer returned here applies neither the opacity nor the clip, while in Win2D,
        /// drawing until the layer is disposed is clipped and faded.
        /// </summary>
        public CanvasActiveLayer CreateLayer(float opacity, CanvasGeometry clip) => new();
        public void DrawImage(ICanvasImage image) { }
        public void DrawImage(ICanvasImage image, float x, float y) { }
        public void FillGeometry(CanvasGeometry geometry, Color color) { }
        public void FillGeometry(CanvasGeometry geometry, ICanvasBrush brush) { }
        public void FillGeometry(CanvasGeometry geometry, float x, float y, Color color) { }
        public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth) { }
        public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
        public void FillRectangle(Rect rect, ICanvasBrush brush) { }
        public void FillRectangle(float x, float y, float w, float h, Color color) { }
        public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
        public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, ICanvasBrush brush, float strokeWidth) { }
        public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth) { }
        public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
        public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) { }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Brushes
{
    public interface ICanvasBrush { }

    public struct CanvasGradientStop
    {
        public float Position;
        public Color Color;
    }

    public sealed class CanvasLinearGradientBrush : ICanvasBrush
    {
        public CanvasLinearGradientBrush(ICanvasResourceCreator creator, CanvasGradientStop[] stops) { }
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
    }

    public sealed class CanvasRadialGradientBrush : ICanvasBrush
    {
        public CanvasRadialGradientBrush(ICanvasResourceCreator creator, CanvasGradientStop[] stops) { }
        public Vector2 Center { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasFigureLoop { Open, Closed }
    public enum CanvasGeometryCombine { Union, Intersect, Xor, Exclude }
    public enum CanvasCapStyle { Flat, Square, Round, Triangle }
    public enum CanvasLineJoin { Miter, Bevel, Round, MiterOrBevel }

    public sealed class CanvasGeometry
    {
        /// <summary>
        /// Each factory here ignores its arguments and returns an empty geometry, unlike Win2D,
        /// which builds the described shape.
        /// </summary>
        public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator creator, float x, float y, float w, float h, float radiusX, float radiusY) => new();
        public static CanvasGeometry CreatePath(CanvasPathBuilder path) => new();
        public CanvasGeometry CombineWith(CanvasGeometry other, Matrix3x2 transform, CanvasGeometryCombine combine) => new();
    }

    public sealed class CanvasPathBuilder : IDisposable
    {
        public CanvasPathBuilder(ICanvasResourceCreator creator) { }
        public void BeginFigure(Vector2 point) { }
        public void BeginFigure(float x, float y) { }
        public void AddLine(Vector2 point) { }
        public void AddLine(float x, float y) { }
        public void AddQuadraticBezier(Vector2 control, Vector2 end) { }
        public void EndFigure(CanvasFigureLoop loop) { }
        public void Dispose() { }
    }

    public sealed class CanvasStrokeStyle : IDisposable
    {
        public float[]? CustomDashStyle { get; set; }
        public CanvasCapStyle DashCap { get; set; }
        public CanvasCapStyle StartCap { get; set; }
        public CanvasCapStyle EndCap { get; set; }
        public CanvasLineJoin LineJoin { get; set; }
        public void Dispose() { }
    }
}
