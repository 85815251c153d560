/*
 * Holds a workstation's network diagnostics measurements, plus the request that wraps them with a
 * workstation id, for serialization by both MessagePack and System.Text.Json. MessagePack stores
 * members by their numeric keys, so the keys must stay unchanged for existing payloads to read
 * back. The JSON names are set separately from the property names.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace Nexus.Shared.DTOs
{
    [MessagePackObject]
    public class WorkstationDiagnosticsDto
    {
        [Key(0)]
        [JsonPropertyName("pingMs")]
        public double? PingMs { get; set; }

        [Key(1)]
        [JsonPropertyName("pingLossPercent")]
        public double? PingLossPercent { get; set; }

        [Key(2)]
        [JsonPropertyName("downloadMbps")]
        public double? DownloadMbps { get; set; }

        [Key(3)]
        [JsonPropertyName("downloadSeconds")]
        public double? DownloadSeconds { get; set; }

        [Key(4)]
        [JsonPropertyName("downloadSizeMb")]
        public int? DownloadSizeMb { get; set; }
    }

    [MessagePackObject]
    public class GatewayDiagnosticsRequest
    {
        [Key(0)]
        [JsonPropertyName("workstationId")]
        public int WorkstationId { get; set; }

        [Key(1)]
        [JsonPropertyName("diagnostics")]
        public WorkstationDiagnosticsDto Diagnostics { get; set; } = new();
    }
}
