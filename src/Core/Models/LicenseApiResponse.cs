/*
 * Carries the fields of a licence service's JSON reply; the snake_case property names let
 * System.Text.Json bind them by name without attributes, and fields missing from the reply stay
 * empty rather than null.
 */
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models
{
    public class LicenseApiResponse
    {
        public string tier { get; set; } = string.Empty;

        public string expires_at { get; set; } = string.Empty;

        public bool valid { get; set; }

        public string message { get; set; } = string.Empty;

        public long max_storage_mb { get; set; }

        public string order_id { get; set; } = string.Empty;

        public string provider { get; set; } = string.Empty;

        public string cloud_connection_string { get; set; } = string.Empty;

        public bool pending { get; set; }

        public bool limit_reached { get; set; }

        public string anamnese_token { get; set; } = string.Empty;

        public string anamnese_pub { get; set; } = string.Empty;
    }
}
