/*
 * Contract for backups run silently, with progress as a message and an integer, or manually with a
 * full-backup flag and an optional callback.
 */
using System;
using System.Threading.Tasks;

namespace PraxismanagerV2.Core.Interfaces;

public interface IBackupService
{
    Task ExecuteSilentBackupAsync();
    Task ExecuteBackupWithProgressAsync(Action<string, int> progressAction);
    Task RunManualBackupAsync(bool fullBackup, Action<string, int>? progressCallback = null);
}
