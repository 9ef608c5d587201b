using System;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// A small line chart for the PDF reports: the values (0 to 1) spread evenly across the width,
    /// 1 at the top edge. It draws on a SkiaSharp canvas; any other canvas gets nothing.
    /// </summary>
    public class PdfLineChart
    {
        private readonly double[] _values;
        private readonly string _colorHex;

        public PdfLineChart(double[] values, string colorHex)
        {
            _values = values ?? Array.Empty<double>();
            _colorHex = colorHex;
        }

        public void Draw(object canvas, Size size)
        {
            if (canvas is not SKCanvas sk || _values.Length < 2) return;
            using var paint = new SKPaint
            {
                Color = SKColor.TryParse(_colorHex, out var c) ? c : SKColors.Gray,
                StrokeWidth = 1.5f,
                IsStroke = true,
                IsAntialias = true
            };
            using var path = new SKPath();
            for (int i = 0; i < _values.Length; i++)
            {
                float x = size.Width * i / (_values.Length - 1);
                float y = size.Height * (float)(1 - Math.Clamp(_values[i], 0, 1));
                if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            sk.DrawPath(path, paint);
        }
    }
}
