/*
 * Loads and saves the app settings model, and reads the practice settings separately.
 */
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core.Interfaces
{
    public interface ISettingsService
    {
        Task<AppSettingsModel> LoadSettingsAsync();
        Task SaveSettingsAsync(AppSettingsModel settings);
        Task<PracticeSettingsModel> GetPraxisSettingsAsync();
    }
}
