/*
 * Renders a scene description into one JPEG still by reading its JSON and textures through Files,
 * which serves entries from a scene.pkg index or from the wallpaper and assets directories. Render
 * puts the user properties in a thread-static field for one call, so Val can swap in user values
 * while Str, Num, Bool and Vec read fields. Draw walks the image objects, loads each one's model
 * and material JSON, decodes the first texture with Texture (raw pixels, DXT blocks, LZ4 data or
 * an embedded image file) and paints it with its position, rotation, scale, tint and alpha. A
 * coarse grid tracks frame coverage, and the file is written only when coverage, the large-layer
 * texture width and, optionally, luma contrast meet their thresholds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Drawing2D = System.Drawing.Drawing2D;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>Renders a Wallpaper Engine *scene* to one still image.</summary>
internal static class WeScene
{
	public const int Version = 1;
	/// <summary>
	/// MaxSide caps the longer output side; MaxTexSide bounds both the projection size and every
	/// mip size read from a texture.
	/// </summary>
	private const int MaxSide = 3840, MaxTexSide = 16384;
	/// <summary>
	/// Caps loose file reads in Files.Get and the declared LZ4 output size.
	/// </summary>
	private const long MaxFile = 512L * 1024 * 1024;
	/// <summary>
	/// Fraction of the 64 x 36 grid cells that must be covered, so at least 1959 of 2304.
	/// </summary>
	private const float MinCover = 0.85f;

	/// <summary>
	/// Thread-static, so renders on different threads each see their own properties; Val reads it.
	/// </summary>
	[ThreadStatic] private static JsonObject? _props;

	public static bool Render(string dir, string sceneFile, string? assetsDir, JsonObject? userProps,
		int minWidth, double minContrast, string outFile)
	{
		// Cleared in the finally block so these properties do not carry over into a later render
		// on the same thread.
		_props = userProps;
		try { return Draw(dir, sceneFile, assetsDir, minWidth, minContrast, outFile); }
		finally { _props = null; }
	}

	private static bool Draw(string dir, string sceneFile, string? assetsDir, int minWidth, double minContrast, string outFile)
	{
		using var files = new Files(dir, assetsDir);
		var scene = Json(files.Get(sceneFile) ?? throw new FileNotFoundException(sceneFile)) as JsonObject
			?? throw new InvalidDataException("scene");
		var settings = scene["general"] as JsonObject;
		var projection = settings?["orthogonalprojection"] as JsonObject;
		// A missing or non-numeric width or height gives 0, which the next check rejects.
		int W = (int)Num(projection?["width"]), H = (int)Num(projection?["height"]);
		if (W < 16 || H < 16 || W > MaxTexSide || H > MaxTexSide) return false;
		// Scale from world to canvas, never above 1. For example, 7680 x 4320 gives k = min(1,
		// 0.5, 0.889) = 0.5 and a 3840 x 2160 canvas, while 1920 x 1080 keeps k = 1.
		float k = Math.Min(1f, Math.Min(MaxSide / (float)W, MaxSide / (float)H));
		int w = Math.Max(1, (int)Math.Round(W * k)), h = Math.Max(1, (int)Math.Round(H * k));

		using var canvas = new Bitmap(w, h, PixelFormat.Format32bppArgb);
		using var g = Graphics.FromImage(canvas);
		g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
		g.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
		var clear = Vec(settings?["clearcolor"], 3);
		g.Clear(Color.FromArgb(255, Byte(clear[0]), Byte(clear[1]), Byte(clear[2])));

		const int gw = 64, gh = 36;
		var cover = new bool[gw * gh];
		int large = 0, layers = 0;
		foreach (var node in scene["objects"] as JsonArray ?? [])
		{
			// Objects without an image path, or with visible false, are skipped; visible defaults
			// to true.
			if (node is not JsonObject o || Str(o["image"]) is not { } imagePath
				|| !Bool(o["visible"], true)) continue;
			float alpha = Math.Clamp(Num(o["alpha"], 1), 0, 1);
			if (alpha < 0.02f) continue;
			// The image path resolves to a model JSON whose "material" entry names the material
			// JSON.
			if (Json(files.Get(imagePath)) is not JsonObject obj || Json(files.Get(Str(obj["material"]))) is not JsonObject material) continue;
			var passes = material["passes"] as JsonArray;
			var pass = passes?.FirstOrDefault() as JsonObject;
			var textures = pass?["textures"] as JsonArray;
			// Only the first texture of the first pass is used; passes without one, and names
			// starting with _rt_, are skipped.
			if (Str(textures?.FirstOrDefault()) is not { } textureName || textureName.StartsWith("_rt_")) continue;
			string blend = (Str(pass?["blending"]) ?? "translucent").ToLowerInvariant();
			// Blending defaults to translucent; any other mode drops the whole object.
			if (blend is not ("translucent" or "normal" or "disabled")) continue;
			var bytes = files.Get($"materials/{textureName}.tex");
			if (bytes == null) continue;
			using var bitmap = Texture(bytes, out var crop);
			if (bitmap == null) continue;

			var origin = Vec(o["origin"], 3);
			var scale = Vec(o["scale"], 3, 1);
			var size = Vec(o["size"], 2);
			var angles = Vec(o["angles"], 3);
			var color = Vec(o["color"], 3, 1);
			bool fullscreen = Bool(obj["fullscreen"]);
			// The size comes from a positive object size, then the model width and height, then
			// the crop size. Fullscreen objects fill the world size and are centred.
			float width = fullscreen ? W : (size[0] > 0 ? size[0] : Num(obj["width"], crop.Width));
			float height = fullscreen ? H : (size[1] > 0 ? size[1] : Num(obj["height"], crop.Height));
			float x = fullscreen ? W / 2f : origin[0], y = fullscreen ? H / 2f : origin[1];
			float sx = fullscreen ? 1 : scale[0], sy = fullscreen ? 1 : scale[1];
			if (width <= 0 || height <= 0 || sx == 0 || sy == 0) continue;
			var saved = g.Save();
			// GDI+ prepends each transform, so points are scaled by sx and sy first, then rotated,
			// translated and finally scaled by k onto the canvas.
			g.ScaleTransform(k, k); // object values are in world coordinates
			// Wallpaper Engine origins have a Y-up axis.
			g.TranslateTransform(x, H - y);
			// angles[2] is in radians; it is negated because the Y axis was flipped by H - y.
			g.RotateTransform(-angles[2] * 180f / MathF.PI);
			g.ScaleTransform(sx, sy);
			using var attrs = new ImageAttributes();
			// Mirrored tiling gives bicubic filtering real edge pixels to sample, instead of
			// fading the quad's border toward transparent.
			attrs.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);
			// Multiplies RGB by the tint, clamped to 0..1, and alpha by the object alpha.
			attrs.SetColorMatrix(new ColorMatrix {
				Matrix00 = Math.Clamp(color[0], 0, 1), Matrix11 = Math.Clamp(color[1], 0, 1),
				Matrix22 = Math.Clamp(color[2], 0, 1), Matrix33 = alpha });
			// Upper-left, upper-right and lower-left targets for the crop, which centres the quad
			// on the translated origin.
			var corners = new[] {
				new PointF(-width / 2f, -height / 2f), new PointF(width / 2f, -height / 2f),
				new PointF(-width / 2f, height / 2f) };
			g.DrawImage(bitmap, corners, crop, GraphicsUnit.Pixel, attrs);
			g.Restore(saved);
			layers++;

			// Coverage uses the unrotated bounds in world units, normalised to 0..1; for example,
			// a fullscreen layer gives left 0, right 1, top 0 and bottom 1, so every cell is
			// marked.
			float cw = Math.Abs(width * sx), ch = Math.Abs(height * sy);
			float left = (x - cw / 2) / W, right = (x + cw / 2) / W;
			float top = (H - y - ch / 2) / H, bottom = (H - y + ch / 2) / H;
			int n = 0;
			for (int cy = 0; cy < gh; cy++)
				for (int cx = 0; cx < gw; cx++)
				{
					float sampleX = (cx + 0.5f) / gw, sampleY = (cy + 0.5f) / gh;
					if (sampleX >= left && sampleX <= right && sampleY >= top && sampleY <= bottom)
					{ cover[cy * gw + cx] = true; n++; }
				}
			// A layer covering at least half the grid (1152 cells) records its crop width; large
			// keeps the widest such width.
			if (n * 2 >= gw * gh) large = Math.Max(large, crop.Width);
		}

		// Rejects the scene when nothing was drawn, fewer than 85% of cells are covered, or no
		// large layer reaches minWidth.
		if (layers == 0 || cover.Count(c => c) < gw * gh * MinCover || large < minWidth) return false;
		if (minContrast > 0 && Contrast(canvas) < minContrast) return false;
		var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
		using var quality = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L) } };
		// Saving to a temporary file and then moving it over outFile means outFile is only ever
		// replaced by a complete image.
		string temp = outFile + ".tmp";
		canvas.Save(temp, jpeg, quality); File.Move(temp, outFile, true);
		return true;
	}

	/// <summary>
	/// Luma standard deviation of the image downsampled to 64 x 64 with bilinear filtering.
	/// </summary>
	public static double Contrast(Image img)
	{
		// Drawing the whole image into 64 x 64 gives 4096 samples, weighted with Rec. 709 luma.
		// The variance is E[l^2] - mean^2, clamped at 0 against rounding. For example, half black
		// and half white gives a mean of 127.5 and a result of 127.5.
		using var small = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
		using (var g = Graphics.FromImage(small))
		{ g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(img, 0, 0, 64, 64); }
		double sum = 0, sq = 0;
		for (int y = 0; y < 64; y++)
			for (int x = 0; x < 64; x++)
			{
				var c = small.GetPixel(x, y);
				double l = 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
				sum += l; sq += l * l;
			}
		double mean = sum / 4096;
		return Math.Sqrt(Math.Max(0, sq / 4096 - mean * mean));
	}

	private static string ReadStr(BinaryReader r)
	{
		// Int32 length prefix, limited to 4096 bytes, followed by UTF-8 bytes.
		int n = r.ReadInt32();
		if (n < 0 || n > 4096) throw new InvalidDataException("string");
		return Encoding.UTF8.GetString(r.ReadBytes(n));
	}

	/// <summary>TEX headers use a 9-byte magic: eight ASCII bytes plus NUL.</summary>
	private static string Magic(BinaryReader r)
	{
		var bytes = r.ReadBytes(9);
		if (bytes.Length != 9 || bytes[8] != 0) throw new InvalidDataException("tex magic");
		return Encoding.ASCII.GetString(bytes, 0, 8);
	}

	/// <summary>Decodes the first mip of the first image and returns its source crop; video textures give null.</summary>
	public static Bitmap? Texture(byte[] data, out Rectangle src)
	{
		src = Rectangle.Empty;
		var r = new BinaryReader(new MemoryStream(data));
		// The layout is two magics, then format, flags, texture size, image size and one more
		// int32, then the container magic.
		if (Magic(r) != "TEXV0005" || Magic(r) != "TEXI0001") throw new InvalidDataException("tex header");
		int format = r.ReadInt32(), flags = r.ReadInt32(), texW = r.ReadInt32(), texH = r.ReadInt32();
		int imgW = r.ReadInt32(), imgH = r.ReadInt32(), unk = r.ReadInt32();
		string container = Magic(r);
		// Containers 1 to 4 are accepted. A version 4 container has an extra int32, and a value of
		// 1 returns null; otherwise it is read like version 3.
		int ver = container switch { "TEXB0001" => 1, "TEXB0002" => 2, "TEXB0003" => 3,
			"TEXB0004" => 4, _ => throw new InvalidDataException("tex container " + container) };
		int nImages = r.ReadInt32();
		if (nImages < 1 || nImages > 4096) throw new InvalidDataException("tex images");
		// From container 3 on, an extra int32 is read; any value other than -1 decodes the first
		// mip as an image file rather than raw pixels.
		int unk2 = -1; if (ver >= 3) unk2 = r.ReadInt32();
		if (ver == 4)
		{
			if (r.ReadInt32() == 1) return null; // video texture
			ver = 3;
		}
		byte[]? level = null; int lw = 0, lh = 0;
		// Every image and mip is walked, with the ones not kept skipped by Seek, so the reader
		// ends where the frame section starts. Only image 0, mip 0 is kept.
		for (int image = 0; image < nImages; image++)
		{
			int nMips = r.ReadInt32();
			if (nMips < 0 || nMips > 32) throw new InvalidDataException("tex mips");
			for (int mip = 0; mip < nMips; mip++)
			{
				int w = r.ReadInt32(), h = r.ReadInt32();
				bool compressed = false; int decompressed = 0;
				// From version 2 on, each mip carries an LZ4 flag and its decompressed size.
				if (ver >= 2) { compressed = r.ReadInt32() == 1; decompressed = r.ReadInt32(); }
				int n = r.ReadInt32();
				// n must fit in the bytes left in the stream, so ReadBytes and Seek stay inside
				// the data.
				if (w < 1 || h < 1 || w > MaxTexSide || h > MaxTexSide || n < 0 || n > r.BaseStream.Length - r.BaseStream.Position)
					throw new InvalidDataException("tex mip");
				if (image == 0 && mip == 0)
				{
					level = r.ReadBytes(n); lw = w; lh = h;
					if (compressed)
					{
						if (decompressed <= 0 || decompressed > MaxFile) throw new InvalidDataException("tex lz4");
						level = Lz4Decompress(level, decompressed);
					}
				}
				else r.BaseStream.Seek(n, SeekOrigin.Current);
			}
		}
		if (level == null) throw new InvalidDataException("tex empty");

		// FREEIMAGE_FORMAT in TEXB0003 addition.
		var bmp = unk2 != -1 ? FromFile(level) : FromPixels(level, lw, lh, format);
		try
		{
			// The default crop is the image size clipped to the bitmap, or the whole bitmap when
			// that size is zero. For example, imgW 1000 on a 1024-wide bitmap gives a crop 1000
			// wide.
			var guess = new Rectangle(0, 0, Math.Min(imgW > 0 ? imgW : bmp.Width, bmp.Width),
				Math.Min(imgH > 0 ? imgH : bmp.Height, bmp.Height));
			// Flag bit 4 means a frame table follows, and the first frame's rectangle becomes the
			// crop.
			if ((flags & 4) != 0)
			{
				var sheet = Magic(r);
				int sheetVersion = sheet switch { "TEXS0001" => 1, "TEXS0002" => 2, "TEXS0003" => 3,
					_ => throw new InvalidDataException("tex frames " + sheet) };
				// Version 1 stores frame values as integers; later versions store floats.
				float F() => sheetVersion == 1 ? r.ReadInt32() : r.ReadSingle();
				int frames = r.ReadInt32();
				if (sheetVersion == 3) { r.ReadInt32(); r.ReadInt32(); }
				if (frames < 1) throw new InvalidDataException("tex frames");
				r.ReadInt32(); r.ReadSingle(); // first frame and duration
				// Reads x, y and width, skips two values, then reads height; negative sizes are
				// made positive and the rectangle is clipped to the bitmap.
				var (x, y, fw) = (F(), F(), F());
				F(); F();
				float fh = F();
				guess = Rectangle.Intersect(new Rectangle((int)x, (int)y, (int)Math.Abs(fw), (int)Math.Abs(fh)),
					new Rectangle(0, 0, bmp.Width, bmp.Height));
			}
			if (guess.Width < 1 || guess.Height < 1) throw new InvalidDataException("tex crop");
			src = guess;
			return bmp;
		}
		catch { bmp.Dispose(); throw; }
	}

	private static Bitmap FromFile(byte[] file)
	{
		// Drawing the decoded image into a new bitmap lets the stream be disposed; SourceCopy
		// copies alpha instead of blending it onto the empty target.
		using var ms = new MemoryStream(file);
		using var src = Image.FromStream(ms);
		var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
		using var g = Graphics.FromImage(bmp);
		g.CompositingMode = Drawing2D.CompositingMode.SourceCopy;
		g.DrawImage(src, 0, 0, src.Width, src.Height);
		return bmp;
	}

	/// <summary>Returns straight ARGB converted to .NET's little-endian BGRA byte order.</summary>
	private static Bitmap FromPixels(byte[] d, int w, int h, int format)
	{
		var rgba = new byte[w * h * 4L];
		switch (format)
		{
			// Format 0 is copied as is; the other formats are expanded to four bytes per pixel.
			case 0: Need(d, (long)w * h * 4); Buffer.BlockCopy(d, 0, rgba, 0, rgba.Length); break; // R8G8B8A8
			case 4: case 6: case 7: Dxt(d, w, h, format, rgba); break;
			// Each two-byte pixel puts its first byte into R, G and B and its second into alpha.
			case 8: Need(d, (long)w * h * 2); // RG88: red RGB, green alpha
				for (long i = 0, n = (long)w * h; i < n; i++)
				{
					byte v = d[i * 2]; rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = v; rgba[i * 4 + 3] = d[i * 2 + 1];
				}
				break;
			case 9: Need(d, (long)w * h); // R8
				for (long i = 0, n = (long)w * h; i < n; i++)
				{ rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = d[i]; rgba[i * 4 + 3] = 255; }
				break;
			default: throw new InvalidDataException("tex format " + format);
		}
		// Format32bppArgb stores bytes as B, G, R, A in memory, so R and B are swapped before
		// copying.
		SwapRedBlue(rgba);
		var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
		var lock1 = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
		try
		{
			// Rows are copied one at a time because Stride can be wider than w * 4.
			for (int y = 0; y < h; y++)
				Marshal.Copy(rgba, y * w * 4, lock1.Scan0 + y * lock1.Stride, w * 4);
		}
		finally { bmp.UnlockBits(lock1); }
		return bmp;
	}

	private static void Need(byte[] d, long n) { if (d.Length < n) throw new InvalidDataException("tex data"); }

	/// <summary>Decodes DXT blocks to straight RGBA.</summary>
	internal static void Dxt(byte[] d, int w, int h, int format, byte[] rgba)
	{
		// Block counts round up; for example, 10 x 6 pixels gives 3 x 2 blocks.
		int bw = (w + 3) / 4, bh = (h + 3) / 4;
		int size = format == 7 ? 8 : 16; // DXT1 is format 7, DXT3 format 6, DXT5 format 4
		Need(d, (long)bw * bh * size);
		var pal = new byte[16];
		var alpha = new byte[16];
		var interpAlpha = new int[8];
		for (int by = 0; by < bh; by++)
			for (int bx = 0; bx < bw; bx++)
			{
				int o = (by * bw + bx) * size;
				if (format == 6) // one 4-bit alpha per pixel
				{
					for (int i = 0; i < 16; i++)
					{
						// Two pixels per byte, low nibble first; multiplying by 17 maps 15 to 255.
						int v = (d[o + i / 2] >> (i % 2 * 4)) & 0xF;
						alpha[i] = (byte)(v * 17);
					}
				}
				else if (format == 4) // two endpoints + one 3-bit selector per pixel
				{
					// With a0 > a1 there are eight interpolated levels; otherwise six, plus 0 and
					// 255. For example, a0 255 and a1 0 give index 2 = (6*255)/7 = 218.
					int a0 = d[o], a1 = d[o + 1];
					interpAlpha[0] = a0; interpAlpha[1] = a1;
					if (a0 > a1)
						for (int i = 1; i <= 6; i++) interpAlpha[i + 1] = ((7 - i) * a0 + i * a1) / 7;
					else
					{
						for (int i = 1; i <= 4; i++) interpAlpha[i + 1] = ((5 - i) * a0 + i * a1) / 5;
						interpAlpha[6] = 0; interpAlpha[7] = 255;
					}
					ulong bits = 0;
					// 48 bits of 3-bit alpha indices, taken least significant first.
					for (int i = 0; i < 6; i++) bits |= (ulong)d[o + 2 + i] << (8 * i);
					for (int i = 0; i < 16; i++) alpha[i] = (byte)interpAlpha[(bits >> (3 * i)) & 7];
				}
				// DXT3 and DXT5 place the colour block after 8 alpha bytes.
				int c = format == 7 ? o : o + 8;
				int c0 = d[c] | d[c + 1] << 8, c1 = d[c + 2] | d[c + 3] << 8;
				Rgb565(c0, pal, 0); Rgb565(c1, pal, 4);
				// Only DXT1 with c0 <= c1 uses three colours plus transparent black; DXT3 and DXT5
				// always interpolate four colours.
				if (c0 > c1 || format != 7) // 4-colour interpolation
				{
					for (int i = 0; i < 3; i++)
					{
						pal[8 + i] = (byte)((2 * pal[i] + pal[4 + i]) / 3);
						pal[12 + i] = (byte)((pal[i] + 2 * pal[4 + i]) / 3);
					}
					pal[11] = pal[15] = 255;
				}
				else // +punch-through alpha, 3-colour mode
				{
					for (int i = 0; i < 3; i++) { pal[8 + i] = (byte)((pal[i] + pal[4 + i]) / 2); pal[12 + i] = 0; }
					pal[11] = 255; pal[15] = 0;
				}
				// 2-bit selectors, one per pixel; s indexes four-byte entries in pal.
				uint sel = (uint)(d[c + 4] | d[c + 5] << 8 | d[c + 6] << 16 | d[c + 7] << 24);
				for (int i = 0; i < 16; i++)
				{
					int x = bx * 4 + i % 4, y = by * 4 + i / 4;
					// Pixels of edge blocks beyond the image size are dropped.
					if (x >= w || y >= h) continue;
					int s = (int)(sel >> (2 * i) & 3) * 4;
					int p = (y * w + x) * 4;
					rgba[p] = pal[s]; rgba[p + 1] = pal[s + 1]; rgba[p + 2] = pal[s + 2];
					rgba[p + 3] = format == 7 ? pal[s + 3] : alpha[i];
				}
			}
	}

	private static void Rgb565(int v, byte[] pal, int at)
	{
		// Expands 5- and 6-bit channels to 0..255; for example, 31 gives 255 and 16 gives 131.
		pal[at] = (byte)(((v >> 11) & 31) * 255 / 31);
		pal[at + 1] = (byte)(((v >> 5) & 63) * 255 / 63);
		pal[at + 2] = (byte)((v & 31) * 255 / 31);
		pal[at + 3] = 255;
	}

	/// <summary>Standard LZ4 block format. Malformed input throws instead of reading outside the buffer.</summary>
	internal static byte[] Lz4Decompress(byte[] src, int outLen)
	{
		// Each sequence holds a token, literals and a two-byte back offset. Length nibbles of 15
		// are extended by following bytes until one is not 255. Both copies stop at outLen. Input
		// ending after literals closes the final sequence, and an offset reaching before the
		// output start ends decoding.
		var dst = new byte[outLen];
		int ip = 0, op = 0, ie = src.Length;
		while (ip < ie)
		{
			int token = src[ip++];
			int literals = token >> 4;
			if (literals == 15) { int b; do { b = src[ip++]; literals += b; } while (b == 255); }
			for (int i = 0; i < literals && op < outLen && ip < ie; i++) dst[op++] = src[ip++];
			if (ip >= ie) break;
			int off = src[ip++] | src[ip++] << 8;
			int match = token & 15;
			if (match == 15) { int b; do { b = src[ip++]; match += b; } while (b == 255); }
			match += 4;
			int from = op - off;
			if (from < 0) break;
			// Copying byte by byte handles overlapping matches; for example, offset 1 with length
			// 5 repeats the last byte five times.
			for (int i = 0; i < match && op < outLen; i++) dst[op++] = dst[from++];
		}
		return dst;
	}

	private static void SwapRedBlue(byte[] px)
	{
		for (int i = 0; i + 3 < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
	}

	/// <summary>Parses JSON, skipping a UTF-8 BOM, comments and trailing commas.</summary>
	private static JsonNode? Json(byte[]? b)
	{
		if (b == null) return null;
		var span = b.AsSpan();
		// A leading UTF-8 BOM is skipped before parsing.
		if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) span = span[3..];
		return JsonNode.Parse(span, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
	}

	/// <summary>Resolves W.E.'s combo property { user: "id", value: default }.</summary>
	private static JsonNode? Val(JsonNode? n)
	{
		// Non-object nodes pass through unchanged. "user" is either a property name or an object
		// with "name" and an optional "condition".
		if (n is not JsonObject o) return n;
		var user = o["user"];
		string? key = user is JsonObject ? Str(((JsonObject)user)["name"]) : user is JsonValue ? Str(user) : null;
		if (key != null && _props?[key] is JsonObject p && p.ContainsKey("value"))
		{
			var value = p["value"];
			// A condition yields whether the user value equals it.
			if (user is JsonObject reference && reference["condition"] is { } cond)
				return JsonValue.Create(string.Equals(Text(value), Text(cond), StringComparison.OrdinalIgnoreCase));
			return value;
		}
		// Without a matching user property, the object's own "value" is used, or else the object
		// itself.
		return o.ContainsKey("value") ? o["value"] : n;
	}

	/// <summary>Serializing a raw string node would wrap it in quotes; comparison needs the text.</summary>
	private static string Text(JsonNode? n) => n is JsonValue v
		? (v.TryGetValue<string>(out var s) ? s ?? "" : v.ToJsonString())
		: "";

	/// <summary>
	/// Str, Bool, Num and Vec all resolve user properties through Val first.
	/// </summary>
	private static string? Str(JsonNode? n) => Val(n) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

	/// <summary>Scene JSON contains bare true/false in fullscreen and visible.</summary>
	private static bool Bool(JsonNode? n, bool def = false) => Val(n) is JsonValue v
		? v.TryGetValue<bool>(out var b) ? b
			: v.TryGetValue<double>(out var d) ? d != 0
			: v.TryGetValue<string>(out var s) ? s is "1" or "true" or "True" : def
		: def;

	/// <summary>
	/// Accepts numbers or numeric strings in invariant culture; anything else gives def.
	/// </summary>
	private static float Num(JsonNode? n, float def = 0) => Val(n) is JsonValue v
		? v.TryGetValue<double>(out var d) ? (float)d
			: v.TryGetValue<string>(out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def
		: def;

	private static float[] Vec(JsonNode? n, int count, float def = 0)
	{
		// A single number fills every slot. A space-separated string fills slots in order, and
		// missing or unparsable parts keep def; for example, "1 2" with count 3 and def 1 gives
		// [1, 2, 1].
		var r = Enumerable.Repeat(def, count).ToArray();
		if (Val(n) is not JsonValue v) return r;
		if (v.TryGetValue<double>(out var d)) { Array.Fill(r, (float)d); return r; }
		if (!v.TryGetValue<string>(out var s) || s == null) return r;
		var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < count && i < parts.Length; i++)
			if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && float.IsFinite(f)) r[i] = f;
		return r;
	}

	/// <summary>
	/// For example, 0.5 gives 127.5, which Math.Round takes to the even 128.
	/// </summary>
	private static int Byte(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

	/// <summary>Reads files from scene.pkg, falling back to the wallpaper and assets directories.</summary>
	private sealed class Files : IDisposable
	{
		private readonly string _dir;
		private readonly string? _assets;
		private readonly FileStream? _pkg;
		/// <summary>
		/// Keys use forward slashes and are compared without regard to case; each maps to an
		/// absolute offset and a length.
		/// </summary>
		private readonly Dictionary<string, (long at, int len)> _entries = new(StringComparer.OrdinalIgnoreCase);

		public Files(string dir, string? assets)
		{
			_dir = Path.GetFullPath(dir);
			_assets = assets == null ? null : Path.GetFullPath(assets);
			string pkg = Path.Combine(_dir, "scene.pkg");
			if (!File.Exists(pkg)) return;
			_pkg = new FileStream(pkg, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			var r = new BinaryReader(_pkg, Encoding.UTF8, true);
			// The header is a length-prefixed string starting with PKGV, an entry count, then a
			// name, offset and length for each entry, with offsets relative to the end of this
			// index.
			if (!ReadStr(r).StartsWith("PKGV")) throw new InvalidDataException("pkg magic");
			int n = r.ReadInt32();
			if (n < 0 || n > 100000) throw new InvalidDataException("pkg count");
			var index = new List<(string name, int at, int len)>(n);
			for (int i = 0; i < n; i++) index.Add((ReadStr(r), r.ReadInt32(), r.ReadInt32()));
			long data = _pkg.Position;
			foreach (var (name, relative, len) in index)
			{
				// Every entry must lie inside the package file, so a later ReadExactly stays in
				// bounds.
				if (relative < 0 || len < 0 || data + relative + len > _pkg.Length) throw new InvalidDataException("pkg entry");
				_entries[name.Replace('\\', '/')] = (data + relative, len);
			}
		}

		public byte[]? Get(string? name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			name = name.Replace('\\', '/').TrimStart('/');
			// Package entries take precedence over loose files with the same name.
			if (_pkg != null && _entries.TryGetValue(name, out var e))
			{
				var b = new byte[e.len]; _pkg.Position = e.at; _pkg.ReadExactly(b); return b;
			}
			foreach (var root in new[] { _dir, _assets })
			{
				if (root == null) continue;
				string p = Path.GetFullPath(Path.Combine(root, name));
				// A path that resolves outside its root after GetFullPath, such as one starting
				// with "../", is not read.
				if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(p)) continue;
				if (new FileInfo(p).Length > MaxFile) continue;
				return File.ReadAllBytes(p);
			}
			return null;
		}

		/// <summary>
		/// Only the package stream is held open between Get calls.
		/// </summary>
		public void Dispose() => _pkg?.Dispose();
	}
}
