/*
 * Persists the active cloud profile choice as a small JSON document and reads it back into a
 * built-in profile. Load validates the file's size, schema version and id, then hands the id to
 * GatewayCloudProfiles.Resolve. Save writes only the profile id and the current schema version to
 * a temporary file, then swaps that file into place.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Nexus.Gateway.Core;

/// <summary>Non-secret active profile identity persisted beside production data.</summary>
public sealed class GatewayCloudProfileSelection
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Properties missing from the JSON keep these initializer values, so "{}" loads as schema 1
    /// with the production id.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public string ProfileId { get; set; }
        = GatewayCloudProfiles.ProductionProfileId;
}

/// <summary>
/// Atomic writer for the explicit production/staging choice. The file is
/// small and non-secret.
/// </summary>
public static class GatewayCloudProfileSelectionStore
{
    /// <summary>
    /// Load refuses a larger file; Save does not use this limit.
    /// </summary>
    private const int MaxSelectionBytes = 16 * 1024;

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so the file holds
    /// "schemaVersion" and "profileId".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Reads what Save writes. A missing file selects production; an oversized, malformed, or
    /// unknown selection throws InvalidDataException instead of falling back.
    /// </summary>
    public static GatewayCloudProfileDefinition Load(string selectionPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selectionPath);

        var fullPath = Path.GetFullPath(selectionPath);
        // A missing file is not created here; production is returned until Save runs.
        if (!File.Exists(fullPath))
        {
            return GatewayCloudProfiles.Production;
        }

        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked from the stream length before any parsing, and this exception is
        // raised outside the try block.
        if (stream.Length > MaxSelectionBytes)
        {
            throw new InvalidDataException("The selected profile file is too large.");
        }

        try
        {
            var document = JsonSerializer.Deserialize<GatewayCloudProfileSelection>(stream, SerializerOptions);
            if (document is null
                || document.SchemaVersion != GatewayCloudProfileSelection.CurrentSchemaVersion
                || String.IsNullOrWhiteSpace(document.ProfileId))
            {
                throw new InvalidDataException("The selected profile file is unsupported.");
            }

            return GatewayCloudProfiles.Resolve(document.ProfileId);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("The selected profile file is malformed.", exception);
        }
    }

    public static void Save(string selectionPath, GatewayCloudProfileDefinition profile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selectionPath);
        ArgumentNullException.ThrowIfNull(profile);

        var fullPath = Path.GetFullPath(selectionPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The selected profile path has no parent directory.", nameof(selectionPath)));

        // Only the id is taken from the profile, and the schema version comes from the class
        // default.
        var document = new GatewayCloudProfileSelection { ProfileId = profile.ProfileId };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, SerializerOptions);

        // The unique temporary name sits beside the target so that Replace and Move act within one
        // directory, and CreateNew fails instead of reusing a file.
        var temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        var backupPath = fullPath + ".bak";
        try
        {
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // The bytes are forced to disk before the swap, so the target never points at
                // unflushed content.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(fullPath))
            {
                // The previous selection is kept at the ".bak" path, and an older backup there is
                // overwritten.
                File.Replace(temporaryPath, fullPath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                // Move does not overwrite, so a file created at the target after the existence
                // check makes this throw.
                File.Move(temporaryPath, fullPath);
            }
        }
        finally
        {
            try
            {
                // After a successful swap the temporary file no longer exists; it remains only
                // when writing or swapping failed.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // Cleanup failure must not hide or replace the original outcome.
            }
        }
    }
}
