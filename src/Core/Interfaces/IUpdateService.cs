/*
 * Separates checking for and preparing an update from installing a pending one.
 */
using System.Threading.Tasks;

namespace PraxismanagerV2.Core.Interfaces
{
    public interface IUpdateService
    {
        Task CheckAndPrepareUpdateAsync();
        Task InstallPendingUpdateAsync();
    }
}
