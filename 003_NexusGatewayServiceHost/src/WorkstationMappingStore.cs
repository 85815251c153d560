using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.ServiceHost;

public enum WorkstationBindingState
{
    Active,
    Inactive
}

public sealed record WorkstationBinding(string NormalizedMac, int WorkstationId, WorkstationBindingState Status);

/// <summary>
/// Binds Shell MACs to workstations, from the plain data file workstation-bindings.json under the
/// data root, for example [{ "mac": "AA-BB-CC-DD-EE-FF", "workstationId": 12, "state": "Active" }].
/// The file is read on each lookup, so an edit applies without a restart; no file means no binding.
/// </summary>
public sealed class WorkstationMappingStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public WorkstationMappingStore(GatewayStoragePaths paths)
    {
        FilePath = Path.Combine(paths.DataRoot, "workstation-bindings.json");
    }

    public string FilePath { get; }

    public bool TryGetBinding(string mac, [MaybeNullWhen(false)] out WorkstationBinding binding)
    {
        var normalized = WorkstationIdentity.NormalizeMac(mac);
        binding = normalized.Length == 0 || !File.Exists(FilePath)
            ? null
            : JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath), JsonOptions)!
                .Where(entry => WorkstationIdentity.NormalizeMac(entry.Mac) == normalized)
                .Select(entry => new WorkstationBinding(normalized, entry.WorkstationId, entry.State))
                .FirstOrDefault();
        return binding is not null;
    }

    private sealed record Entry(string Mac, int WorkstationId, WorkstationBindingState State = WorkstationBindingState.Active);
}
