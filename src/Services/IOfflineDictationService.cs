/*
 * Recording starts synchronously; stopping returns the transcribed text asynchronously.
 */
using System.Threading.Tasks;

namespace PraxismanagerV2.Services;

public interface IOfflineDictationService
{
    void StartRecording();
    Task<string> StopRecordingAndTranscribeAsync();
}
