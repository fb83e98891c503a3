/*
 * Holds the values bound from the Settings configuration section: five required strings, an
 * optional entry map and a flag.
 */
using SdrClient.Models;

namespace SDRtoCPT.Properties
{
    public class Settings
    {
        public required string ApiEndpointGetStudy { get; set; }
        public required string ApiServerUrl { get; set; }
        public required string ApiVersion { get; set; }
        public required string CdiscUsdmVersion { get; set; }
        public required string CptVersion { get; set; }
        public List<MapEntry>? Map { get; set; }
        public bool AddApiVersionToUrl { get; set; }
        public string ApiVersionUrl => Path.Join(ApiServerUrl, ApiVersion);
    }
}
