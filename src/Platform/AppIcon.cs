using System.Runtime.InteropServices;
using System.Numerics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace Obdevel.Platform;

/// The app's icon: a rounded tile with an envelope on it, in one of several
/// designs. The chosen design is drawn into an icon file and set on every
/// registered window; the same drawing code renders a design at any size.
internal static class AppIcon
{
	// The setting the chosen design is stored under.
	const string StorageKey = "appIconDesign";

	/// Which design, as last recorded. A stored value that is not one of the
	/// designs reads as the Classic one.
	public static AppIconDesign Design
	{
		// Parsing ignores case, so the lowercase value the setter writes reads back. Anything
		// unparsable falls back to Classic.
		get => Enum.TryParse(AppSettings.GetString(StorageKey), true, out AppIconDesign design) ? design : AppIconDesign.Classic;
		// Every change of design redraws and re-applies the icon at once.
		set { AppSettings.SetString(StorageKey, value.ToString().ToLowerInvariant()); Apply(); }
	}

	/// The name the picker writes on the tile.
	public static string Title(this AppIconDesign design) => design.ToString();

	// Every registered window, with the queue of the thread that owns it, so the
	// icon can be set on that thread.
	static readonly List<(AppWindow Window, DispatcherQueue Queue)> windows = new();

	/// Gives a window the current icon and keeps it so that it is updated when
	/// the design changes, until the window is destroyed.
	public static void Register(AppWindow window)
	{
		DispatcherQueue current = DispatcherQueue.GetForCurrentThread();
		windows.Add((window, current));
		// Forget the window once it goes, so later redraws never touch it.
		window.Destroying += (_, _) => windows.RemoveAll(w => w.Window == window);
		// Until an Apply has finished, the path is null and the shipped icon is shown in the
		// meantime.
		SetIcon(window, path ?? StandardPath);
		// No drawn icon exists yet and the design needs one, so draw it now. Apply sets it on this
		// window too, since the window is already registered.
		if (path == null && !IsStandard)
		{
			Apply();
		}
	}

	// The icon shipped with the program.
	static string StandardPath => Path.Combine(AppContext.BaseDirectory, "Assets", "Obdevel.ico");

	// The classic design in the multicolour accent is the shipped icon and
	// needs no drawing.
	static bool IsStandard => Design == AppIconDesign.Classic && Look.Accent == AppAccent.Multicolour;

	static string? path;

	// Each redraw gets a number, so that one which finishes after a later one
	// has started does not put the older icon back.
	static int request;

	/// Draws the chosen icon into a file, once per design and accent, and sets
	/// it on every registered window.
	public static async void Apply()
	{
		// Take a number before any await. Only the newest request may set its result on the
		// windows.
		int mine = ++request;

		string path;
		if (IsStandard)
		{
			path = StandardPath;
		}
		else
		{
			try
			{
				AppIconDesign design = Design;
				AppAccent accent = Look.Accent;
				string folder = Path.Combine(AppSettings.Folder, "AppIcon");
				Directory.CreateDirectory(folder);
				// A classic icon's file name carries the accent and its gradient
				// colour, so that a changed colour gets a file of its own.
				string name = design == AppIconDesign.Classic ? $"classic-{accent}-{Look.Hex(Look.LogoGradient(accent).Start).TrimStart('#')}" : design.ToString();
				path = Path.Combine(folder, name.ToLowerInvariant() + ".ico");
				// A file already drawn for this name is reused as it is. A design or accent change
				// is only redrawn when the name changes.
				if (!File.Exists(path))
				{
					await File.WriteAllBytesAsync(path, await Icon(design, accent));
				}
			}
			catch (Exception)
			{
				// On failure the windows keep the icon they already have, and the remembered path
				// stays unchanged.
				return;
			}
		}

		// A later Apply has started since this one, so this result is dropped to avoid putting
		// back an older icon.
		if (mine != request)
		{
			return;
		}
		AppIcon.path = path;
		// Works on a copy, because a window's Destroying handler removes entries from the list.
		foreach ((AppWindow window, DispatcherQueue queue) in windows.ToList())
		{
			// Each icon is set on the thread that owns its window. A queue that no longer accepts
			// work is skipped.
			queue.TryEnqueue(() => SetIcon(window, path));
		}
	}

	static void SetIcon(AppWindow window, string path)
	{
		try
		{
			window.SetIcon(path);
		}
		catch (Exception)
		{
		}
	}

	/// The sizes Windows scales between, each drawn at its own size rather than
	/// scaled down from the largest.
	static readonly int[] sizes = { 16, 20, 24, 32, 40, 48, 64, 256 };

	/// A Windows icon holding every size, each stored as a PNG, which an icon
	/// file may contain.
	static async Task<byte[]> Icon(AppIconDesign design, AppAccent accent)
	{
		List<byte[]> images = new();
		foreach (int size in sizes)
		{
			images.Add(await Png(design, accent, size));
		}
		using MemoryStream stream = new();
		using (BinaryWriter w = new(stream))
		{
			// Icon file header: a reserved zero, type 1 for an icon rather than a cursor, then the
			// image count.
			w.Write((ushort)0); w.Write((ushort)1);
			w.Write((ushort)sizes.Length);
			// The first PNG starts after the 6-byte header and one 16-byte entry per size. With 8
			// sizes that is 6 + 128 = 134.
			int offset = 6 + 16 * sizes.Length;
			for (int i = 0; i < sizes.Length; i++)
			{
				// An entry's width and height are single bytes, and 0 stands for 256, so the 256
				// size is written as 0.
				w.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
				w.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
				w.Write((byte)0); w.Write((byte)0);
				// One colour plane at 32 bits per pixel, matching the PNGs that are stored.
				w.Write((ushort)1); w.Write((ushort)32);
				// Each entry records its PNG's byte length and absolute offset. The offset then
				// advances so the images sit back to back in the same order as the entries.
				w.Write(images[i].Length);
				w.Write(offset);
				offset += images[i].Length;
			}
			foreach (byte[] png in images)
			{
				w.Write(png);
			}
			w.Flush();
			return stream.ToArray();
		}
	}

	/// The design at one size, drawn into a bitmap and returned as PNG bytes.
	public static async Task<byte[]> Png(AppIconDesign design, AppAccent accent, int size)
	{
		using CanvasRenderTarget target = new(CanvasDevice.GetSharedDevice(), size, size, 96);
		// The drawing session is disposed before SaveAsync, because the target can only be saved
		// once nothing is drawing into it.
		using (CanvasDrawingSession ds = target.CreateDrawingSession())
		{
			ds.Clear(Color.FromArgb(0, 0, 0, 0));
			Draw(ds, design, accent, size);
		}
		using InMemoryRandomAccessStream stream = new();
		await target.SaveAsync(stream, CanvasBitmapFileFormat.Png);
		byte[] bytes = new byte[stream.Size];
		using DataReader reader = new(stream.GetInputStreamAt(0));
		await reader.LoadAsync((uint)stream.Size);
		reader.ReadBytes(bytes);
		return bytes;
	}

	/// The design as a picture, drawn at `scale` pixels to each unit of `size`.
	public static async Task<Microsoft.UI.Xaml.Media.ImageSource> Render(AppIconDesign design, AppAccent accent, double size, double scale = 1)
	{
		byte[] png = await Png(design, accent, (int)Math.Round(size * scale));
		using InMemoryRandomAccessStream stream = new();
		using (DataWriter writer = new(stream))
		{
			writer.WriteBytes(png);
			await writer.StoreAsync();
			writer.DetachStream();
		}
		stream.Seek(0);
		Microsoft.UI.Xaml.Media.Imaging.BitmapImage bitmap = new();
		await bitmap.SetSourceAsync(stream);
		return bitmap;
	}

	// ---- drawing -------------------------------------------------------------

	static readonly Color White = Color.FromArgb(255, 255, 255, 255);
	static readonly Color Black = Color.FromArgb(255, 0, 0, 0);
	/// <summary>
	/// White with zero alpha, used as the transparent end of gradients.
	/// </summary>
	static readonly Color Clear = Color.FromArgb(0, 255, 255, 255);

	static Color H(uint value) => Look.Hex(value);
	/// <summary>
	/// Scales the colour's existing alpha. A(White, 0.5) gives alpha 128.
	/// </summary>
	static Color A(Color color, double opacity) =>
		Color.FromArgb((byte)Math.Round(opacity * color.A), color.R, color.G, color.B);

	/// The tile's top and bottom colours for the designs that are a plain
	/// gradient.
	static Color[]? TileGradient(AppIconDesign design) => design switch
	{
		AppIconDesign.Rose => new[] { H(0xFF8DB0), H(0xE53F6C) },
		AppIconDesign.Tangerine => new[] { H(0xFFB27A), H(0xEF5A2A) },
		AppIconDesign.Sunflower => new[] { H(0xFFE08C), H(0xF4A11E) },
		AppIconDesign.Teal => new[] { H(0x6BE8D9), H(0x11A0A6) },
		AppIconDesign.Mint => new[] { H(0x86E4A4), H(0x20A25B) },
		AppIconDesign.Grape => new[] { H(0xB384FF), H(0x6A2BD8) },
		AppIconDesign.Slate => new[] { H(0xBAC4D4), H(0x687790) },
		AppIconDesign.Midnight => new[] { H(0x283158), H(0x0B0E1F) },
		AppIconDesign.Cloud => new[] { H(0x8CC2FF), H(0x2D6CE6) },
		AppIconDesign.Comic => new[] { H(0xFFE45A), H(0xFFBF12) },
		AppIconDesign.Airmail => new[] { H(0xEAF3FF), H(0xB9D3F4) },
		AppIconDesign.Bold => new[] { H(0xFFFFFF), H(0xECEFF5) },
		_ => null,
	};

	/// The grid drawn over the tile, its line colour and cell count, where the
	/// design has one.
	static (Color Line, int Cells)? Grid(AppIconDesign design) => design switch
	{
		AppIconDesign.Classic => (A(White, 0.13), 5),
		AppIconDesign.Rose or AppIconDesign.Tangerine or AppIconDesign.Sunflower
		or AppIconDesign.Teal or AppIconDesign.Mint or AppIconDesign.Grape or AppIconDesign.Slate
			=> (A(White, 0.12), 5),
		AppIconDesign.Midnight => (A(White, 0.07), 5),
		AppIconDesign.Blueprint => (A(White, 0.14), 10),
		AppIconDesign.Airmail => (A(H(0x2B5BA8), 0.10), 5),
		_ => null,
	};

	/// The colour of the glow at the top of each design's tile.
	static Color Glow(AppIconDesign design) => design switch
	{
		AppIconDesign.Midnight => A(H(0x7C8CFF), 0.30),
		AppIconDesign.Comic or AppIconDesign.Airmail or AppIconDesign.Bold => A(White, 0.5),
		AppIconDesign.Leather => A(H(0xFFD2A6), 0.18),
		AppIconDesign.Cloud => A(White, 0.35),
		_ => A(White, 0.22),
	};

	static CanvasLinearGradientBrush Vertical(ICanvasResourceCreator creator, float top, float bottom, params Color[] colors) => new(
		creator,
		colors.Select((c, i) => new CanvasGradientStop { Color = c, Position = colors.Length == 1 ? 0 : i / (float)(colors.Length - 1) }).ToArray())
	{ StartPoint = new(0, top), EndPoint = new(0, bottom) };

	/// A shadow of whatever the content draws, offset by dx and dy; nothing
	/// when the colour is fully clear.
	static void Shadow(CanvasDrawingSession ds, ICanvasImage content, Color color, float radius, float dy, float dx = 0)
	{
		// Clear shadows, as in the ink and bold designs, skip the effect entirely.
		if (color.A == 0)
		{
			return;
		}
		// The blur is half the given radius. The minimum keeps it above zero when a tiny u shrinks
		// the radius.
		ShadowEffect shadow = new() { Source = content, BlurAmount = Math.Max(0.01f, radius / 2), ShadowColor = color, Optimization = EffectOptimization.Quality };
		ds.DrawImage(shadow, dx, dy);
	}

	static void Draw(CanvasDrawingSession ds, AppIconDesign design, AppAccent accent, int size)
	{
		// Every measure is given on a 1024-unit canvas and scaled by u. At 16 px, u = 0.015625, so
		// the tile side is 12.875 px and the origin is 1.5625 px.
		float u = size / 1024f;
		CanvasDevice device = ds.Device;

		// The tile is an 824-unit rounded square centred on a 1024-unit canvas,
		// with a soft shadow under it.
		float side = 824 * u, origin = 100 * u, corner = 185.4f * u;
		CanvasGeometry tile = CanvasGeometry.CreateRoundedRectangle(device, origin, origin, side, side, corner, corner);
		using (CanvasCommandList shadow = new(device))
		{
			using (CanvasDrawingSession d = shadow.CreateDrawingSession())
			{
				d.FillGeometry(tile, Black);
			}
			Shadow(ds, shadow, A(Black, 0.28), 14 * u, 10 * u);
		}
		using (ds.CreateLayer(1, tile))
		{
			// Drawn inside a layer clipped to the tile, so fills and radial glows spill nothing
			// past the rounded corners. The grid is only asked for from 64 px up.
			Tile(ds, design, accent, origin, side, u, size >= 64);
		}
		// A thin rim just inside the tile's edge, brighter toward the top.
		float border = Math.Max(1, 3 * u);
		ds.DrawRoundedRectangle(origin + border / 2, origin + border / 2, side - border, side - border,
			corner - border / 2, corner - border / 2,
			Vertical(device, origin, origin + side, A(White, 0.45), A(White, 0.08)), border);

		Envelope(ds, design, u, size);
	}

	/// The tile under the envelope: its fill, the glow at its top, the grid
	/// where a design has one, and the inner frame of some designs.
	static void Tile(CanvasDrawingSession ds, AppIconDesign design, AppAccent accent, float origin, float side, float u, bool showsGrid)
	{
		CanvasDevice device = ds.Device;
		Rect full = new(origin, origin, side, side);
		Vector2 centre = new(origin + side / 2, origin + side / 2);

		switch (design)
		{
			case AppIconDesign.Classic:
				// The logo's gradient in the chosen accent.
				(Color start, Color end) = Look.LogoGradient(accent);
				ds.FillRectangle(full, Vertical(device, origin, origin + side, start, end));
				break;
			case AppIconDesign.Leather:
				ds.FillRectangle(full, Vertical(device, origin, origin + side, H(0x9C6542), H(0x5B321E)));
				ds.FillRectangle(full, Radial(device, centre, side * 0.75f,
					(0, Clear), (0.4f, Clear), (1, A(Black, 0.28))));
				break;
			case AppIconDesign.Chrome:
				// A conic sweep through the ring colours, drawn as 240 thin wedges
				// around the centre, with a bright spot in the middle.
				Color[] rings = new uint[] { 0xF4F4F6u, 0xA6A7AE, 0xEDEDF0, 0x8D8E95, 0xF4F4F6, 0xB3B4BA, 0xE6E6EA, 0x9899A0, 0xF4F4F6 }.Select(H).ToArray();
				// The wedges reach a full side from the centre, past the tile's corners at about
				// 0.71 side, so no corner is left unfilled.
				float radius = side;
				for (int i = 0; i < 240; i++)
				{
					float angle = i / 240f;
					float across = angle * (rings.Length - 1);
					// Picks the pair of ring colours this wedge falls between. Across stays below
					// 8 for the last wedge (239/240 × 8), and the clamp keeps from + 1 inside the
					// array.
					int from = Math.Min((int)across, rings.Length - 2);
					Color color = Look.Mix(rings[from], rings[from + 1], across - from);
					// Each wedge is widened by 0.002 radians on both sides, so neighbouring wedges
					// overlap and no seam shows between them.
					float a1 = angle * MathF.PI * 2 - 0.002f;
					float a2 = (i + 1) / 240f * MathF.PI * 2 + 0.002f;
					using CanvasPathBuilder path = new(device);
					path.BeginFigure(centre);
					path.AddLine(centre + radius * new Vector2(MathF.Cos(a1), MathF.Sin(a1)));
					path.AddLine(centre + radius * new Vector2(MathF.Cos(a2), MathF.Sin(a2)));
					path.EndFigure(CanvasFigureLoop.Closed);
					ds.FillGeometry(CanvasGeometry.CreatePath(path), color);
				}
				ds.FillRectangle(full, Radial(device, centre, side * 0.22f,
					(0, A(White, 0.7)), (1, Clear)));
				break;
			case AppIconDesign.Blueprint:
				ds.FillRectangle(full, Vertical(device, origin, origin + side, H(0x4D9CFF), H(0x1D5CD4)));
				break;
			default:
				// Only designs with a plain gradient reach this branch. A design without one would
				// make the lookup return null here.
				ds.FillRectangle(full, Vertical(device, origin, origin + side, TileGradient(design)!));
				break;
		}

		// A glow spreading down from the middle of the top edge.
		ds.FillRectangle(full, Radial(device, new(origin + side / 2, origin),
			side * 0.75f, (0, Glow(design)), (1, A(Glow(design), 0))));

		// The grid, only at sizes large enough to show it.
		if (showsGrid && Grid(design) is (Color line, int cells))
		{
			// Grid lines never thin below half a pixel.
			float width = Math.Max(0.5f, 3 * u);
			for (int i = 1; i < cells; i++)
			{
				// Cells − 1 lines each way, evenly spaced. With 5 cells the lines fall at 1/5,
				// 2/5, 3/5 and 4/5 of the side.
				float offset = side * i / cells;
				ds.DrawLine(origin + offset, origin, origin + offset, origin + side, line, width);
				ds.DrawLine(origin, origin + offset, origin + side, origin + offset, line, width);
			}
		}

		// Leather gets a stitched line and the blueprint a frame, just inside the
		// tile's edge.
		if (design == AppIconDesign.Leather)
		{
			// Win2D scales custom dash lengths by the stroke width, so the stitches grow with the
			// icon. At 8u wide a stitch is 22u long.
			CanvasStrokeStyle stitched = new() { CustomDashStyle = new[] { 2.75f, 2f }, DashCap = CanvasCapStyle.Round, StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round };
			float inset = 46 * u;
			ds.DrawRoundedRectangle(origin + inset, origin + inset, side - 2 * inset, side - 2 * inset,
				94 * u, 94 * u, A(H(0xF0C79A), 0.75), Math.Max(0.5f, 8 * u), stitched);
		}
		else if (design == AppIconDesign.Blueprint)
		{
			float inset = 42 * u;
			ds.DrawRoundedRectangle(origin + inset, origin + inset, side - 2 * inset, side - 2 * inset,
				98 * u, 98 * u, A(White, 0.8), Math.Max(0.5f, 9 * u));
		}
	}

	static CanvasRadialGradientBrush Radial(ICanvasResourceCreator creator, Vector2 center, float radius, params (float At, Color Colour)[] stops) => new(
		creator,
		stops.Select(s => new CanvasGradientStop { Position = s.At, Color = s.Colour }).ToArray())
	{ Center = center, RadiusX = radius, RadiusY = radius };

	/// How the envelope is drawn for each design.
	enum Mark { White, Tinted, Leather, Blueprint, Cloud, Chrome, Comic, Airmail, Bold }

	static Mark MarkOf(AppIconDesign design) => design switch
	{
		AppIconDesign.Classic => Mark.White,
		AppIconDesign.Rose or AppIconDesign.Tangerine or AppIconDesign.Sunflower
		or AppIconDesign.Teal or AppIconDesign.Mint or AppIconDesign.Grape or AppIconDesign.Slate => Mark.Tinted,
		AppIconDesign.Leather => Mark.Leather,
		AppIconDesign.Blueprint => Mark.Blueprint,
		AppIconDesign.Cloud => Mark.Cloud,
		AppIconDesign.Chrome => Mark.Chrome,
		AppIconDesign.Comic => Mark.Comic,
		AppIconDesign.Airmail => Mark.Airmail,
		AppIconDesign.Midnight => Mark.White,
		_ => Mark.Bold,
	};

	/// The envelope's colours: its body, the lower folds and their edge, the
	/// flap and the shadow it casts, the strength of the rim, and the shadow
	/// under the whole envelope.
	sealed class Colors
	{
		public Color[] Body = { Look.Gray(0.99), Look.Rgb(0.84, 0.87, 0.95) };
		public Color[] Folds = { Look.Rgb(0.90, 0.92, 0.98), Look.Rgb(0.78, 0.81, 0.92) };
		public Color FoldEdge = A(Look.Rgb(0.62, 0.67, 0.84), 0.5);
		public Color[] Flap = { White, Look.Rgb(0.88, 0.90, 0.97) };
		public Color FlapShadow = A(Look.Rgb(0.10, 0.14, 0.40), 0.28);
		public double Rim = 1;
		public Color Shadow = A(Look.Rgb(0.03, 0.05, 0.22), 0.5);

		/// The outline colour for a design drawn in ink; null for the others.
		public Color? Ink;

		public Colors(Mark mark, Color? tint)
		{
			switch (mark)
			{
				// Tinted without a tint matches no case and keeps the defaults.
				case Mark.Tinted when tint is Color t:
					Body = new[] { White, Look.Mix(t, White, 0.7) };
					Folds = new[] { Look.Mix(t, White, 0.62), Look.Mix(t, White, 0.25) };
					FoldEdge = A(Look.Mix(t, White, 0.3), 0.45);
					Flap = new[] { White, Look.Mix(t, White, 0.88) };
					FlapShadow = A(Look.Mix(t, Black, 0.5), 0.3);
					Shadow = A(Look.Mix(t, Black, 0.6), 0.5);
					break;
				case Mark.Leather:
					Body = new[] { H(0x4E2A17), H(0x3A1E10) };
					Folds = new[] { H(0x5C3420), H(0x442515) };
					FoldEdge = A(H(0x24110A), 0.7);
					Flap = new[] { H(0x744328), H(0x55301C) };
					FlapShadow = A(Black, 0.4);
					Rim = 0.25;
					Shadow = A(Black, 0.35);
					break;
				case Mark.Cloud:
					Body = new[] { White, H(0xC9DEFF) };
					Folds = new[] { H(0xB9D4FF), H(0x6FA2F2) };
					FoldEdge = A(H(0x5C93EE), 0.5);
					FlapShadow = A(H(0x1B4FB8), 0.30);
					Shadow = A(H(0x1B4FB8), 0.25);
					break;
				case Mark.Comic:
					// Flat colours outlined in black ink, with no soft shadows.
					Body = new[] { White, White };
					Folds = new[] { H(0xDDE9FF), H(0xDDE9FF) };
					FoldEdge = Black;
					Flap = new[] { White, White };
					FlapShadow = Clear;
					Shadow = Clear;
					Ink = Black;
					break;
				case Mark.Airmail:
					Shadow = A(Look.Rgb(0.03, 0.05, 0.22), 0.3);
					break;
				case Mark.Bold:
					Body = new[] { H(0x172554), H(0x172554) };
					Folds = new[] { H(0x24357A), H(0x24357A) };
					FoldEdge = Clear;
					Flap = new[] { H(0xE8434F), H(0xE8434F) };
					FlapShadow = Clear;
					Rim = 0;
					Shadow = Clear;
					break;
			}
		}
	}

	/// The envelope on the tile, drawn the way the design's mark asks for.
	static void Envelope(CanvasDrawingSession ds, AppIconDesign design, float u, int size)
	{
		CanvasDevice device = ds.Device;
		// A 480 by 364 envelope, centred on the canvas.
		float w = 480 * u, h = 364 * u;
		// Centred on the whole canvas. The 480-unit envelope starts at 272 units, and the 364-unit
		// one at 330 units.
		float x = (size - w) / 2, y = (size - h) / 2;
		float corner = 41 * u;

		CanvasGeometry body = CanvasGeometry.CreateRoundedRectangle(device, x, y, w, h, corner, corner);
		CanvasGeometry lowerLine = Folds(device, x, y, w, h);
		CanvasGeometry upperLine = Flap(device, x, y, w, h);

		Mark mark = MarkOf(design);
		// The tinted mark takes its colour from the bottom of the tile gradient. Designs without a
		// gradient pass null and keep the default colours.
		Color? tint = TileGradient(design)?.Last();
		Colors colors = new(mark, tint);

		switch (mark)
		{
			case Mark.Blueprint:
			{
				// A faint body with dashed folds and a solid flap outline, framed in
				// white.
				using (ds.CreateLayer(1, body))
				{
					ds.FillGeometry(body, A(White, 0.12));
					// These dash lengths are in stroke widths as well. At 9u wide that is 24u on
					// and 16u off.
					CanvasStrokeStyle dashed = new() { CustomDashStyle = new[] { 2.6666667f, 1.7777778f } };
					ds.DrawGeometry(lowerLine, A(White, 0.75), 9 * u, dashed);
					ds.DrawGeometry(upperLine, White, 16 * u, new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round });
				}
				StrokeBorder(ds, x, y, w, h, corner, White, 16 * u);
				break;
			}
			case Mark.Chrome:
				// Engraved: a light groove a little lower, under a dark one.
				Grooves(ds, A(White, 0.9), x, y + 5 * u, w, h, corner, u);
				Grooves(ds, H(0x3C3D44), x, y, w, h, corner, u);
				break;
			default:
				if (mark == Mark.Cloud)
				{
					// The cloud design puts a soft white glow behind the envelope.
					using CanvasCommandList glow = new(device);
					using (CanvasDrawingSession g = glow.CreateDrawingSession())
					{
						float width = 590 * u, height = 474 * u;
						g.FillRoundedRectangle((size - width) / 2, (size - height) / 2,
							width, height, 120 * u, 120 * u, White);
					}
					GaussianBlurEffect blurred = new() { Source = glow, BlurAmount = Math.Max(0.01f, 34 * u / 2), BorderMode = EffectBorderMode.Soft };
					ds.DrawImage(new OpacityEffect { Source = blurred, Opacity = 0.75f });
				}
				// The envelope is assembled in a command list, so one shadow is cast from its
				// whole outline, ink offset included, before the envelope itself is drawn.
				using (CanvasCommandList layer = new(device))
				{
					using (CanvasDrawingSession inner = layer.CreateDrawingSession())
					{
						// A hard offset shadow in ink, for a design drawn in ink.
						if (colors.Ink is { })
						{
							// The ink offset shadow is drawn before the body clip is opened, so it
							// shows outside the envelope, down and to the right.
							inner.FillGeometry(body, 18 * u, 20 * u, colors.Ink.Value);
						}
						using (inner.CreateLayer(1, body))
						{
							inner.FillGeometry(body, Vertical(device, y, y + h, colors.Body));
							inner.FillGeometry(lowerLine, Vertical(device, y, y + h, colors.Folds));
							// Ink designs draw the fold edge as a thick black line, and the others
							// as a 3u hairline.
							inner.DrawGeometry(lowerLine, colors.FoldEdge, colors.Ink is null ? 3 * u : 16 * u);
							using (CanvasCommandList shade = new(device))
							{
								using (CanvasDrawingSession d = shade.CreateDrawingSession()) { d.FillGeometry(upperLine, Black); }
								Shadow(inner, shade, colors.FlapShadow, 16 * u, 12 * u);
							}
							inner.FillGeometry(upperLine, Vertical(device, y, y + h, colors.Flap));
							if (colors.Ink is { })
							{
								inner.DrawGeometry(upperLine, colors.Ink.Value, 18 * u, new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round });
							}

							if (mark == Mark.Airmail)
							{
								CanvasGeometry panel = CanvasGeometry.CreateRoundedRectangle(device,
									x + 34 * u, y + 34 * u, w - 68 * u, h - 68 * u, Math.Max(0, corner - 34 * u), Math.Max(0, corner - 34 * u));
								// The body minus the panel leaves a border ring. Only that ring is
								// painted blue with stripes.
								CanvasGeometry twoTone = body.CombineWith(panel, Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
								using (inner.CreateLayer(1, twoTone))
								{
									inner.FillRectangle(x, y, w, h, H(0x2456B8));
									// Diagonal red stripes across the blue border, as on
									// an airmail envelope.
									float bandW = 46 * u;
									// Each stripe rises h over a horizontal run of h, a 45° slant.
									// Starting at x − h lets the first stripe reach the left edge,
									// and stripes repeat every two band widths.
									for (float band = x - h; band < x + w; band += bandW * 2)
									{
										using CanvasPathBuilder b = new(device);
										b.BeginFigure(band, y + h);
										b.AddLine(band + h, y);
										b.AddLine(band + h + bandW, y);
										b.AddLine(band + bandW, y + h);
										b.EndFigure(CanvasFigureLoop.Closed);
										inner.FillGeometry(CanvasGeometry.CreatePath(b), H(0xE0393E));
									}
								}
							}
						}
						if (colors.Ink is Color ink)
						{
							// An ink outline around the envelope.
							StrokeBorder(inner, x, y, w, h, corner, ink, 18 * u);
						}
						else if (colors.Rim > 0)
						{
							// The rim only shows where colours.Rim is above zero, fading from its
							// strength at the top to nothing halfway down.
							float width = 3 * u;
							inner.DrawRoundedRectangle(x + width / 2, y + width / 2, w - width, h - width,
								corner - width / 2, corner - width / 2,
								Vertical(device, y, y + h / 2, A(White, colors.Rim), A(White, 0)), width);
						}
					}
					// The shadow goes under the envelope, because it is drawn before the layer it
					// is cast from.
					Shadow(ds, layer, colors.Shadow, 34 * u, 30 * u);
					ds.DrawImage(layer);
				}
				break;
		}
	}

	/// An outline of `width` drawn just inside the rounded rectangle.
	static void StrokeBorder(CanvasDrawingSession ds, float x, float y, float w, float h, float r, Color color, float width) =>
		ds.DrawRoundedRectangle(x + width / 2, y + width / 2, w - width, h - width,
			Math.Max(0, r - width / 2), Math.Max(0, r - width / 2), color, width);

	/// The fold and flap lines as broad rounded strokes of `color`, clipped to
	/// the envelope, and its outline at the same width.
	static void Grooves(CanvasDrawingSession ds, Color color, float x, float y, float w, float h, float r, float u)
	{
		CanvasDevice device = ds.Device;
		CanvasGeometry body = CanvasGeometry.CreateRoundedRectangle(device, x, y, w, h, r, r);
		using CanvasStrokeStyle round = new() { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round };
		using (ds.CreateLayer(1, body))
		{
			ds.DrawGeometry(Folds(device, x, y, w, h), color, 22 * u, round);
			ds.DrawGeometry(Flap(device, x, y, w, h), color, 22 * u, round);
		}
		StrokeBorder(ds, x, y, w, h, r, color, 22 * u);
	}

	/// The lower folds: a triangle from the envelope's bottom corners up to a
	/// point in its middle.
	static CanvasGeometry Folds(ICanvasResourceCreator device, float x, float y, float w, float h)
	{
		using CanvasPathBuilder path = new(device);
		path.BeginFigure(x, y + h);
		// The folds meet at 0.66 of the height, just below the flap's tip at 0.6, so the flap
		// overlaps where they meet.
		path.AddLine(x + w / 2, y + h * 0.66f);
		path.AddLine(x + w, y + h);
		path.EndFigure(CanvasFigureLoop.Closed);
		return CanvasGeometry.CreatePath(path);
	}

	/// The flap: level along its top, with two quadratic bends below that meet
	/// at a point in the middle of the envelope.
	static CanvasGeometry Flap(ICanvasResourceCreator device, float x, float y, float w, float h)
	{
		Vector2 tip = new(x + w / 2, y + h * 0.6f);
		using CanvasPathBuilder path = new(device);
		path.BeginFigure(x, y);
		path.AddLine(x + w, y);
		path.AddLine(x + w, y + h * 0.08f);
		// The control points sit 0.12 w either side of the centre and slightly above the tip,
		// which bends each side of the flap as it descends to the tip.
		path.AddQuadraticBezier(new Vector2(x + w / 2 + w * 0.12f, tip.Y - h * 0.02f), tip);
		path.AddQuadraticBezier(new Vector2(x + w / 2 - w * 0.12f, tip.Y - h * 0.02f), new Vector2(x, y + h * 0.08f));
		path.EndFigure(CanvasFigureLoop.Closed);
		return CanvasGeometry.CreatePath(path);
	}
}
