using System;
using System.Collections.Generic;
using OblaRo.Media;

namespace OblaRo.Utils
{
	/// <summary>
	/// Measures how far the lines of text on a scanned page are turned. The dark pixels are
	/// projected onto rows for each candidate angle; at the angle of the text lines the rows
	/// alternate most sharply between ink and gaps, which gives the largest spread of row counts.
	/// </summary>
	public class Deskewer
	{
		/// <summary>
		/// The largest skew looked for, in degrees either way.
		/// </summary>
		public float MaxAngle { get; set; } = 10f;

		/// <summary>
		/// The step between the candidate angles, in degrees.
		/// </summary>
		public float Step { get; set; } = 0.1f;

		/// <summary>
		/// A pixel darker than this luminance (0-255) counts as ink.
		/// </summary>
		public int DarknessThreshold { get; set; } = 128;

		/// <summary>
		/// Gets the angle, in degrees clockwise, that the page's content is turned by; 0 for a page
		/// without ink.
		/// </summary>
		public float GetSkewAngle(IImageMedia image)
		{
			var dark = new List<(int X, int Y)>();
			var height = 0;

			image.Edit(context =>
			{
				height = context.Height;
				var pixels = context.GetAllPixels();
				var width = context.Width;

				for (var i = 0; i < pixels.Length; i++)
				{
					var c = pixels[i];
					var luminance = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;

					if (c.A > 0 && luminance < DarknessThreshold)
					{
						dark.Add((i % width, i / width));
					}
				}
			});

			return GetSkewAngle(dark, height);
		}

		private float GetSkewAngle(IReadOnlyList<(int X, int Y)> dark, int height)
		{
			if (dark.Count == 0 || height == 0)
			{
				return 0f;
			}

			var bestAngle = 0f;
			var bestScore = double.MinValue;
			var steps = (int)Math.Round(MaxAngle / Step);

			for (var s = -steps; s <= steps; s++)
			{
				var angle = s * Step;
				var radians = angle * Math.PI / 180d;
				var sin = Math.Sin(radians);
				var cos = Math.Cos(radians);

				// A point on a text line turned clockwise by the angle keeps its row once turned
				// back: y' = y cos - x sin.
				var rows = new Dictionary<int, int>();
				foreach (var (x, y) in dark)
				{
					var row = (int)Math.Round(y * cos - x * sin);
					rows.TryGetValue(row, out var count);
					rows[row] = count + 1;
				}

				double score = 0;
				foreach (var count in rows.Values)
				{
					score += (double)count * count;
				}

				if (score > bestScore)
				{
					bestScore = score;
					bestAngle = angle;
				}
			}

			return bestAngle;
		}
	}
}
