namespace PraxismanagerV2.Services
{
    /// <summary>
    /// One contract for remote signing as sent to the server (serialised into the "payload" field
    /// of the create request): title and text, the practice's name and logo, and whether the
    /// patient must sign or only read it.
    /// </summary>
    public class ContractRemotePayload
    {
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string LogoBase64 { get; set; } = string.Empty;
        public string PraxisName { get; set; } = string.Empty;
        public bool RequiresSignature { get; set; }
    }
}
