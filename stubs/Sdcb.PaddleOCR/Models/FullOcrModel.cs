// Stand-in for Sdcb.PaddleOCR's model types (not the real library): a model is the RapidOcrNet
// model set (detector, classifier, recogniser, dictionary) that recognition runs on.
using RapidOcrNet;

namespace Sdcb.PaddleOCR.Models;

public class FullOcrModel
{
    public FullOcrModel(RapidOcrModelSet modelSet) => ModelSet = modelSet;

    public RapidOcrModelSet ModelSet { get; }
}
