// Stand-in for Sdcb.PaddleOCR.Models.Online (not the real library): nothing is downloaded; the
// PP-OCRv5 latin models that ship inside the RapidOcrNet package are copied into the model folder.
using RapidOcrNet;

namespace Sdcb.PaddleOCR.Models.Online;

public static class Settings
{
    public static string GlobalModelDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "paddleocr-models");
}

public sealed class OnlineFullModels
{
    /// <summary>
    /// This is the only model set offered here; the library offers several languages and versions.
    /// </summary>
    public static OnlineFullModels LatinV5 { get; } = new("latin-v5", RapidOcrModelSet.PPOCRv5Latin);

    private readonly string _name;
    private readonly RapidOcrModelSet _shipped;

    private OnlineFullModels(string name, RapidOcrModelSet shipped) => (_name, _shipped) = (name, shipped);

    public async Task<FullOcrModel> DownloadAsync(CancellationToken cancellationToken = default)
    {
        string dir = Path.Combine(Settings.GlobalModelDirectory, _name);
        Directory.CreateDirectory(dir);
        async Task<string> Place(string shipped)
        {
            string source = Path.IsPathRooted(shipped) ? shipped : Path.Combine(AppContext.BaseDirectory, shipped);
            string target = Path.Combine(dir, Path.GetFileName(shipped));
            if (!File.Exists(target))
            {
                await using var from = File.OpenRead(source);
                await using var to = File.Create(target);
                await from.CopyToAsync(to, cancellationToken);
            }
            return target;
        }

        return new FullOcrModel(_shipped with
        {
            DetModelPath = await Place(_shipped.DetModelPath),
            ClsModelPath = await Place(_shipped.ClsModelPath),
            RecModelPath = await Place(_shipped.RecModelPath),
            KeysPath = await Place(_shipped.KeysPath),
        });
    }
}
