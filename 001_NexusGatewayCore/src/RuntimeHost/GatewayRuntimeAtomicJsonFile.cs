/*
 * Persists a contract value as JSON without ever leaving a partly written destination file. The
 * value is first serialized and validated, then written to a temporary file beside the
 * destination, flushed to disk, and swapped into place. Read loads the whole file and passes it to
 * the same validating deserializer.
 */
namespace Nexus.Gateway.Core.RuntimeHost;

/// <summary>
/// Writes validated runtime contract JSON through a synchronous flush and atomic replacement.
/// </summary>
public static class GatewayRuntimeAtomicJsonFile {
    /// <summary>
    /// Serializes, validates, flushes, and atomically replaces a JSON file.
    /// </summary>
    public static void Write<T>(string path, T value) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Serializing first means a validation or size failure throws before any directory is
        // created or file is touched.
        var bytes = GatewayRuntimeContractJson.SerializeToUtf8(value);
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new ArgumentException("The destination directory is invalid.", nameof(path));
        Directory.CreateDirectory(directory);
        // Keeping the temporary file in the destination's own directory keeps the final move on
        // one volume, and the GUID gives each call a fresh name.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try {
            using (var stream = new FileStream(temporaryPath, new FileStreamOptions {
                Access = FileAccess.Write,
                BufferSize = 64 * 1024,
                Mode = FileMode.CreateNew,
                Options = FileOptions.WriteThrough,
                Share = FileShare.None
            })) {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(fullPath)) {
                File.Replace(temporaryPath, fullPath, null, ignoreMetadataErrors: true);
            } else {
                File.Move(temporaryPath, fullPath);
            }
        } finally {
            try {
                // After a successful replace or move the temporary file no longer exists, so this
                // only clears leftovers from a failed write, and cleanup errors are swallowed so
                // they cannot hide the original exception.
                File.Delete(temporaryPath);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Reads and validates one bounded JSON file.
    /// </summary>
    public static T Read<T>(string path, int? maxBytes = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var bytes = File.ReadAllBytes(Path.GetFullPath(path));
        return GatewayRuntimeContractJson.Deserialize<T>(bytes, maxBytes);
    }
}
