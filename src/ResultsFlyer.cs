/*
 * Turns a public results address into a QR code, either as a standalone PNG or as a printable
 * flyer. Render draws the whole flyer into one bitmap, shrinking text to fit its boxes and sizing
 * QR modules in whole pixels. Preview shows that bitmap in a modal window. Its Print button builds
 * a document with CreatePrintDocument, which scales the same bitmap onto one page.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using QRCoder;
using WinForms = System.Windows.Forms;

namespace PelneNo.Publisher;

/// <summary>Builds and prints the high-resolution public-access sign for parents and spectators.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ResultsFlyer
{
	internal static byte[] CreateQrPng(Uri publicUrl)
	{
		using var code = QRCodeGenerator.GenerateQrCode(
			publicUrl.AbsoluteUri, QRCodeGenerator.ECCLevel.Q);
		using var renderer = new PngByteQRCode(code);
		// Each QR module becomes 24 pixels and the quiet border is included, so the PNG scans
		// without extra padding.
		return renderer.GetGraphic(24, drawQuietZones: true);
	}

	internal static void SaveQr(string path, Uri publicUrl)
	{
		var bytes = CreateQrPng(publicUrl);
		// Writing to a uniquely named sibling and then moving it over the target means the path
		// never holds a half-written PNG; the finally block removes the temporary file if the move
		// did not happen.
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllBytes(temporary, bytes);
			File.Move(temporary, path, overwrite: true);
		}
		finally
		{
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}

	private const int PaperWidth = 1500;
	private const int PaperHeight = 1920;

	internal static Bitmap Render(string title, string details, Uri publicUrl)
	{
		// At 200 dpi the 1500 by 1920 pixel page is 7.5 by 9.6 inches. The caller owns the
		// returned bitmap, which is disposed here only if drawing fails.
		var page = new Bitmap(PaperWidth, PaperHeight, PixelFormat.Format24bppRgb);
		try
		{
			page.SetResolution(200f, 200f);
			using var g = Graphics.FromImage(page);
			g.Clear(Color.White);
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;

			using var ink = new SolidBrush(Color.FromArgb(13, 35, 62));
			using var accent = new SolidBrush(Color.FromArgb(0, 80, 160));
			g.FillRectangle(Brushes.Black, 0, 0, page.Width, 170);
			using var logoStream = typeof(ResultsFlyer).Assembly
				.GetManifestResourceStream("PelneNo.Publisher.ScoringLogo")
				?? throw new InvalidOperationException("The Publisher scoring logo is unavailable.");
			using var logo = Image.FromStream(logoStream);
			g.DrawImage(logo, new Rectangle(38, 16, 414, 138));
			DrawText(g, "pelneNo.com", new RectangleF(600, 15, 838, 140),
				Brushes.White, 69, FontStyle.Bold, StringAlignment.Far);
			DrawText(g, title, new RectangleF(66, 213, 1368, 210), ink, 86, FontStyle.Bold);
			// An empty details string leaves its band blank.
			if (details.Length > 0)
			{
				DrawText(g, details, new RectangleF(85, 426, 1330, 110), ink, 38, FontStyle.Regular);
			}
			g.FillRectangle(accent, 630, 557, 240, 6);
			DrawText(g, "Scan for meet results", new RectangleF(65, 585, 1370, 98), ink, 64,
				FontStyle.Bold);

			using var code = QRCodeGenerator.GenerateQrCode(
				publicUrl.AbsoluteUri, QRCodeGenerator.ECCLevel.Q);
			DrawModules(g, code, new Rectangle(244, 668, 1012, 1012));

			DrawText(g, "Or enter this address", new RectangleF(66, 1685, 1368, 62), ink, 36,
				FontStyle.Regular);
			DrawText(g, publicUrl.AbsoluteUri, new RectangleF(64, 1750, 1372, 130), accent, 47,
				FontStyle.Bold);
			return page;
		}
		catch
		{
			page.Dispose();
			throw;
		}
	}

	private static void DrawText(Graphics g, string text, RectangleF area, Brush ink,
		int preferredSize, FontStyle style, StringAlignment align = StringAlignment.Center)
	{
		using var format = new StringFormat
		{
			Alignment = align,
			LineAlignment = StringAlignment.Center,
			Trimming = StringTrimming.None,
			FormatFlags = StringFormatFlags.LineLimit
		};
		// Tries sizes from the preferred one downward, one pixel at a time, until the measured fit
		// covers every character; at 12 pixels it draws anyway, so long text may be cut off by the
		// line limit.
		for (var size = preferredSize; size >= 12; size--)
		{
			using var font = new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
			g.MeasureString(text, font, area.Size, format, out var fitted, out _);
			if (fitted < text.Length && size > 12)
			{
				continue;
			}
			g.DrawString(text, font, ink, area, format);
			return;
		}
	}

	private static void DrawModules(Graphics g, QRCodeData data, Rectangle area)
	{
		var modules = data.ModuleMatrix;
		// Module size is whole pixels and the leftover is split evenly as margin: for a 33-module
		// code in 1012 pixels, size is 30, the code spans 990 pixels and starts 11 pixels in.
		var size = area.Width / modules.Count;
		var left = area.Left + (area.Width - modules.Count * size) / 2;
		var top = area.Top + (area.Height - modules.Count * size) / 2;
		for (var y = 0; y < modules.Count; y++)
		{
			for (var x = 0; x < modules.Count; x++)
			{
				if (modules[y][x])
				{
					g.FillRectangle(Brushes.Black, left + x * size, top + y * size, size, size);
				}
			}
		}
	}

	internal static void Preview(WinForms.Form owner, string title, Bitmap page)
	{
		using var preview = new WinForms.Form
		{
			Text = title + " — Results flyer",
			Icon = owner.Icon,
			StartPosition = WinForms.FormStartPosition.CenterParent,
			ShowInTaskbar = false,
			MinimizeBox = false,
			MinimumSize = new Size(420, 400),
			Size = new Size(Math.Min(770,
				WinForms.Screen.FromControl(owner).WorkingArea.Width),
				Math.Min(880, WinForms.Screen.FromControl(owner).WorkingArea.Height)),
			AutoScaleMode = WinForms.AutoScaleMode.Dpi,
			Font = owner.Font
		};
		var image = new WinForms.PictureBox
		{
			Dock = WinForms.DockStyle.Fill,
			Padding = new WinForms.Padding(14),
			Image = page,
			SizeMode = WinForms.PictureBoxSizeMode.Zoom,
			BackColor = Color.FromArgb(221, 226, 232),
			AccessibleName = "Results flyer preview"
		};
		var buttons = new WinForms.FlowLayoutPanel
		{
			Dock = WinForms.DockStyle.Bottom,
			Height = 61,
			Padding = new WinForms.Padding(9),
			FlowDirection = WinForms.FlowDirection.RightToLeft,
			WrapContents = false
		};
		var close = new WinForms.Button { Text = "Close", AutoSize = true,
			DialogResult = WinForms.DialogResult.Cancel };
		var print = new WinForms.Button { Text = "Print…", AutoSize = true };
		buttons.Controls.Add(close);
		buttons.Controls.Add(print);
		preview.Controls.Add(image);
		preview.Controls.Add(buttons);
		// Enter starts printing and Escape closes the window.
		preview.AcceptButton = print;
		preview.CancelButton = close;
		print.Click += (_, _) =>
		{
			try
			{
				using var document = CreatePrintDocument(title, page);
				using var dialog = new WinForms.PrintDialog
				{
					Document = document,
					UseEXDialog = true,
					AllowSomePages = false,
					AllowSelection = false
				};
				// Cancelling the printer dialog leaves the preview open; only a started print
				// closes it.
				if (dialog.ShowDialog(preview) != WinForms.DialogResult.OK)
				{
					return;
				}
				document.Print();
				preview.Close();
			}
			catch (Exception exception) when (exception is InvalidPrinterException or
				System.ComponentModel.Win32Exception or System.Runtime.InteropServices.ExternalException or
				IOException)
			{
				WinForms.MessageBox.Show(preview,
					"Windows could not print the flyer. Check the selected printer and try again.",
					"Print Results Flyer", WinForms.MessageBoxButtons.OK,
					WinForms.MessageBoxIcon.Warning);
			}
		};
		preview.ShowDialog(owner);
	}

	/// <summary>Creates the same one-page print layout used by the preview.</summary>
	internal static PrintDocument CreatePrintDocument(string title, Bitmap page)
	{
		var document = new PrintDocument
		{
			DocumentName = title + " - Results flyer",
			OriginAtMargins = true,
			DefaultPageSettings = { Landscape = false,
				Margins = new Margins(50, 50, 50, 50) }
		};
		document.PrintPage += (_, e) =>
		{
			var graphics = e.Graphics ?? throw new InvalidOperationException(
				"Windows could not create the printable page.");
			var margins = e.MarginBounds;
			// The flyer is intentionally a single page; never generate a blank extra page.
			var printable = RectangleF.Intersect(margins, e.PageSettings.PrintableArea);
			// An empty intersection means the margins lie outside what the printer can reach, so
			// printing stops with a printer error.
			if (printable.Width <= 0 || printable.Height <= 0)
			{
				throw new InvalidPrinterException(e.PageSettings.PrinterSettings);
			}
			// Fits the bitmap inside the printable rectangle, keeping its aspect ratio, and
			// centers it: on 8.5 by 11 inch paper with half-inch margins, and assuming the
			// printable area covers them, the box is 750 by 1000 hundredths of an inch, scale is
			// 0.5, and the 750 by 960 image sits 20 units down.
			var scale = Math.Min(printable.Width / page.Width, printable.Height / page.Height);
			var width = page.Width * scale;
			var height = page.Height * scale;
			var destination = new RectangleF(
				printable.X - margins.Left + (printable.Width - width) / 2,
				printable.Y - margins.Top + (printable.Height - height) / 2,
				width, height);
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			graphics.DrawImage(page, destination);
			e.HasMorePages = false;
		};
		return document;
	}
}
