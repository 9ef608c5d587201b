/*
 * Re-reads table rows whose measured value seems to be missing or misread, running OCR again on
 * just those horizontal strips of the page. Word positions are on a 0–1000 scale of page width and
 * height. Words are grouped into rows by vertical centre, and rows with a label and a unit but no
 * usable value become bands. Each band is cut from a rescaled copy of the image, first
 * contrast-enhanced and then raw, padded with white, cleared of ruling lines and recognised.
 * Numeric words found in the value columns are appended to the caller's list in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Linq;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
	private static async System.Threading.Tasks.Task RetryMissingValueBandsAsync(System.Collections.Generic.List<LabReportScannerService.NormalizedOcrWord> mergedWords, uint origW, uint origH, double maxAllowedScale, Windows.Graphics.Imaging.BitmapDecoder decoder, Windows.Media.Ocr.OcrEngine ocrEngine)
	{
		// An empty list or a two-column table layout gets no retry.
		if (mergedWords.Count == 0 || LabReportScannerService.IsTwoColumnTableLayout(mergedWords))

			return;
		// Words are taken top to bottom, and each joins the most recently created row whose mean
		// centre lies within tolerance. For example, rows averaging 10 units tall give max(6.8, 8)
		// = 8 units. A word that matches no row starts a new row.
		var sorted = mergedWords.OrderBy(w => w.CenterY).ToList();
		var rows = new System.Collections.Generic.List<System.Collections.Generic.List<LabReportScannerService.NormalizedOcrWord>>();
		foreach (var w in sorted)
		{
			bool joined = false;
			for (int i = rows.Count - 1; i >= 0; i--)
			{
				var rowWords = rows[i];
				double rowCenterY = rowWords.Average(x => x.CenterY);
				double averageHeight = rowWords.Average(x => x.H);
				double tolerance = System.Math.Max(6.8, averageHeight * 0.8);
				if (System.Math.Abs(w.CenterY - rowCenterY) <= tolerance)
				{
					rowWords.Add(w);
					joined = true;
					break;
				}
			}

			if (!joined)

				rows.Add(new System.Collections.Generic.List<LabReportScannerService.NormalizedOcrWord> {
					w
				});
		}

		// A right-hand value column is assumed only when at least four words between 645 and 915
		// look like decimals or 2–4 digit numbers.
		bool hasRightValueColumn = System.Linq.Enumerable.Count(mergedWords, w => w.X > 645 && w.X < 915
			&& System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^[<>≤≥]?\d+[.,]\d+[A-Za-z']*$|^\d{2,4}[A-Za-z']*$")) >= 4;
		var bands = new System.Collections.Generic.List<(double, double)>();
		foreach (var row in rows)
		{
			bool hasLabel = row.Any(w => w.X < 280 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"[A-Za-zÄÖÜäöüß]{2,}"));
			bool hasUnit = row.Any(w => w.X > 365 && (System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^(bis|mg|ng|pg|ug|µg|U/|Ulml|IU|/m|mU|kU|mmol|µmol|pmol|nmol|g/|%|fl|\(96\)|Index)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || w.Text.Contains('/') || w.Text.Contains('%')));
			var valueWords = row.Where(w => w.X >= 235 && w.X <= 425 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"\d")).ToList();
			// A value column holding only a lone 1, I, l or | (optionally after - or _) is treated
			// as a misread, unless a '<' also sits there.
			bool looksLikeMisreadOne = valueWords.Count > 0 && valueWords.All(w => System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^[-_]?[1Il|]$"))
				&& !row.Any(w => w.X >= 235 && w.X <= 425 && w.Text.Contains('<'));
			bool missingRightValue = hasRightValueColumn
				&& !row.Any(w => w.X >= 680 && w.X <= 910 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"\d"));
			if (hasLabel && hasUnit
				&& (valueWords.Count == 0
				|| looksLikeMisreadOne
				|| missingRightValue))
			{
				// A row missing its right-hand value gets a deeper band (8.5 rather than 1.5 units
				// below the words). Bands must be over 8 and at most 140 units tall.
				double extraBottom = missingRightValue ? 8.5d : 1.5d;
				double top = System.Math.Max(0, row.Min(w => w.Y) - 2);
				double bottom = System.Math.Min(1000, row.Max(w => w.Y + w.H) + extraBottom);
				if (bottom > top + 8 && bottom - top <= 140)

					bands.Add((top, bottom));
			}
		}

		if (bands.Count == 0)

			return;
		// Pages more than 1.6 times wider than tall are scaled so their width nears 2450 pixels,
		// within 0.5 and maxAllowedScale. Other pages are scaled by at most 2.
		double scale = origW > origH * 1.6 ? System.Math.Clamp(2450.0 / origW, 0.5, maxAllowedScale) : System.Math.Min(2.0, maxAllowedScale);
		uint scaledWidth = (uint) System.Math.Max(1, System.Math.Round(origW * scale));
		uint scaledHeight = (uint) System.Math.Max(1, System.Math.Round(origH * scale));
		var transform = new BitmapTransform {
			ScaledWidth = scaledWidth,
			ScaledHeight = scaledHeight,
			InterpolationMode = BitmapInterpolationMode.Cubic
		};
		var scaledBitmap = await decoder.GetSoftwareBitmapAsync(
			BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
			transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
		var bitmap = scaledBitmap;
		try
		{
			int width = bitmap.PixelWidth;
			int height = bitmap.PixelHeight;
			var rawBuffer = new Windows.Storage.Streams.Buffer((uint) (width * height * 4));
			bitmap.CopyToBuffer(rawBuffer);
			var rawPixels = rawBuffer.ToArray();
			var enhanced = LabReportScannerService.CreateContrastEnhancedBitmap(bitmap, out _, 1.55f);
			try
			{
				var enhancedBuffer = new Windows.Storage.Streams.Buffer((uint) (width * height * 4));
				enhanced.CopyToBuffer(enhancedBuffer);
				var enhancedPixels = enhancedBuffer.ToArray();
				// At most six bands are retried.
				foreach (var band in bands.Take(6))
				{
					// Band edges move from 0–1000 units to pixel rows. For example, 100–120 on a
					// 3000-pixel page gives rows 300–360, so bandHeight is 60 and padding is 60.
					int bandTop = System.Math.Clamp((int) System.Math.Floor(band.Item1 * height / 1000.0), 0, height - 1);
					int bandBottom = System.Math.Clamp((int) System.Math.Ceiling(band.Item2 * height / 1000.0), bandTop + 1, height);
					int bandHeight = bandBottom - bandTop;
					int padding = System.Math.Max(36, bandHeight);
					int paddedHeight = bandHeight + padding * 2;
					// The enhanced pixels are tried first; the raw pixels are used only if that
					// pass found no digit.
					var sources = new[] {
						enhancedPixels, rawPixels
					};
					for (int j = 0; j < sources.Length; j++)
					{
						var source = sources[j];
						var canvas = new byte[width * paddedHeight * 4];
						// The strip is copied into an all-white canvas, leaving `padding` blank
						// rows above and below it.
						System.Array.Fill(canvas, (byte) 255);
						for (int row = 0; row < bandHeight; row++)
						{
							int sourceOffset = (bandTop + row) * width * 4;
							int targetOffset = (padding + row) * width * 4;
							System.Array.Copy(source, sourceOffset, canvas, targetOffset, width * 4);
						}

						// This removes horizontal rules. A dark run (first byte, blue, below 180)
						// at least max(36, width/40) pixels long is whitened five rows deep at
						// each column whose pixels `clearance` rows above and below are light.
						// Glyph strokes, which stay dark above or below, are kept.
						int minLineLength = System.Math.Max(36, width / 40);
						int clearance = System.Math.Max(3, bandHeight / 10);
						for (int row = padding; row < padding + bandHeight; row++)
						{
							int runStart = -1;
							for (int x = 0; x <= width; x++)
							{
								bool isDark = x < width && canvas[(row * width + x) * 4] < 180;
								if (isDark && runStart < 0)

									runStart = x;
								else if (!isDark && runStart >= 0)
								{
									if (x - runStart >= minLineLength)

										for (int cx = runStart; cx < x; cx++)
										{
											int aboveRow = System.Math.Max(0, row - clearance);
											int belowRow = System.Math.Min(paddedHeight - 1, row + clearance);
											if (canvas[(aboveRow * width + cx) * 4] >= 200 && canvas[(belowRow * width + cx) * 4] >= 200)
												for (int dy = -2; dy <= 2; dy++)
												{
													int targetRow = row + dy;
													if (targetRow >= padding && targetRow < padding + bandHeight)
													{
														int pixelOffset = (targetRow * width + cx) * 4;
														canvas[pixelOffset] = canvas[pixelOffset + 1] = canvas[pixelOffset + 2] = 255;
													}
												}
										}

									runStart = -1;
								}
							}
						}

						var bandBitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, paddedHeight, BitmapAlphaMode.Premultiplied);
						try
						{
							bandBitmap.CopyFromBuffer(canvas.AsBuffer());
							var result = await ocrEngine.RecognizeAsync(bandBitmap);
							// A result without lines moves on to the next source.
							if (result?.Lines == null)

								continue;
							bool foundDigit = false;
							foreach (var line in result.Lines)

								foreach (var word in line.Words)
								{
									string text = word.Text?.Trim() ?? string.Empty;
									if (string.IsNullOrWhiteSpace(text))

										continue;
									var rect = word.BoundingRect;
									double wordX = rect.X * 1000.0 / width;
									// The OCR box is mapped back to page units by removing the
									// padding and adding the band's top row.
									double wordY = (rect.Y - padding + bandTop) * 1000.0 / height;
									double wordWidth = rect.Width * 1000.0 / width;
									double wordHeight = rect.Height * 1000.0 / height;
									bool inValueColumn = wordX >= 235 && wordX <= 425;
									bool inRightColumn = hasRightValueColumn && wordX >= 680 && wordX <= 905;
									// Only words in the value column (235–425), or in the right
									// column (680–905) when one exists, that contain a digit or
									// are a lone comparison sign are kept.
									if ((inValueColumn || inRightColumn) && System.Text.RegularExpressions.Regex.IsMatch(text, @"\d|^[<>≤≥]$"))
									{
										if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\d"))

											foundDigit = true;
										// A decimal or multi-digit reading in the value column
										// drops earlier '<' words whose centres fall in this band.
										if (inValueColumn && System.Text.RegularExpressions.Regex.IsMatch(text, @"\d+[.,]\d+|\d{2,}"))

											mergedWords.RemoveAll(w => w.Text.Contains('<') && w.X >= 235 && w.X <= 425 && w.CenterY >= band.Item1 && w.CenterY <= band.Item2);

										mergedWords.Add(new LabReportScannerService.NormalizedOcrWord {
											Text = text,
											X = wordX,
											Y = wordY,
											W = wordWidth,
											H = wordHeight
										});
									}
								}

							// Once a digit is found, the raw-pixel pass for this band is skipped.
							if (foundDigit)
								break;
						}
						finally
						{
							if (bandBitmap != null) bandBitmap.Dispose();
						}
					}
				}
			}
			finally
			{
				if (enhanced != null) enhanced.Dispose();
			}
		}
		finally
		{
			if (bitmap != null) bitmap.Dispose();
		}
	}
}
