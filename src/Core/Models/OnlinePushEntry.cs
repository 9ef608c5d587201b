/*
 * Plain data model pairing a start and end time with an identifier string.
 */
namespace PraxismanagerV2.Core.Models;

public class OnlinePushEntry
{
    public System.DateTime Start { get; set; }
    public System.DateTime End { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null until assigned.
    /// </summary>
    public string GoogleId { get; set; } = string.Empty;
}
