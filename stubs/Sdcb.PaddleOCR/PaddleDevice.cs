// Stand-in for Sdcb.PaddleInference's device selection (not the real library): RapidOcrNet runs on
// the CPU through ONNX Runtime; of the MKL-DNN settings only the thread count carries over.
namespace Sdcb.PaddleInference;

public sealed class PaddleConfig
{
    public int CpuMathThreadCount { get; set; }
}

public static class PaddleDevice
{
    public static Action<PaddleConfig> Mkldnn(int mkldnnCacheCapacity = 10, int cpuMathThreadCount = 0, bool memoryOptimized = true, bool glogEnabled = false)
        => config => config.CpuMathThreadCount = cpuMathThreadCount;
}
