// Stand-in for Sdcb.PaddleOCR's PaddleOcrAll (not the real library): it hands recognition on to
// RapidOcrNet, which runs the same PP-OCR models (shipped inside its package) through ONNX Runtime.
using OpenCvSharp;
using RapidOcrNet;
using Sdcb.PaddleInference;
using Sdcb.PaddleOCR.Models;
using SkiaSharp;

namespace Sdcb.PaddleOCR;

public sealed class PaddleOcrAll : IDisposable
{
    private readonly RapidOcr _ocr = new();

    public PaddleOcrAll(FullOcrModel model, Action<PaddleConfig> device)
    {
        var config = new PaddleConfig();
        device(config);
        _ocr.InitModels(model.ModelSet, config.CpuMathThreadCount);
    }

    /// <summary>
    /// This is never read here, so false does not switch off rotated-text detection as in the
    /// library.
    /// </summary>
    public bool AllowRotateDetection { get; set; } = true;

    public bool Enable180Classification { get; set; } = true;

    public PaddleOcrResult Run(Mat src)
    {
        using var bitmap = SKBitmap.Decode(src.ToBytes(".png"));
        var options = RapidOcrOptions.Default with { DoAngle = Enable180Classification };
        OcrResult result = _ocr.Detect(bitmap, options, CancellationToken.None);
        var regions = result.TextBlocks.Select(b => new PaddleOcrResultRegion(
            Cv2.MinAreaRect(b.BoxPoints.Select(p => new Point2f(p.X, p.Y))),
            b.Text,
            b.CharScores is { Length: > 0 } s ? s.Average() : b.BoxScore)).ToArray();
        return new PaddleOcrResult(regions);
    }

    public void Dispose() => _ocr.Dispose();
}

public record PaddleOcrResult(PaddleOcrResultRegion[] Regions);

public record struct PaddleOcrResultRegion(RotatedRect Rect, string Text, float Score);
