/*
 * Three severity levels, declared in order Error, Warning, Info.
 */
namespace PraxismanagerV2.Core.Models
{
    public enum WarningSeverity
    {
        Error,
        Warning,
        Info
    }
}
