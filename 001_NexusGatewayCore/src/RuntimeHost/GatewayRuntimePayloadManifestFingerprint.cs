/*
 * Computes a lowercase hex SHA-256 fingerprint of a release file list. It hashes a versioned
 * prefix, then one record of path, size and digest per file in a sorted order, so the result does
 * not depend on input order.
 */
namespace Nexus.Gateway.Core.RuntimeHost;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

public static class GatewayRuntimePayloadManifestFingerprint
{
    private static readonly byte[] FormatPrefix = Encoding.UTF8.GetBytes("gateway-payload-v2\n");
    private static readonly byte[] Field = new byte[] { 0 };
    private static readonly byte[] Record = new byte[] { (byte)'\n' };

    public static string Compute(IEnumerable<GatewayRuntimeReleaseFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(FormatPrefix);
        // Case-insensitive order first, then ordinal to break ties between variants such as
        // "A.dll" and "a.dll". Null entries get through the sort via the null-safe key and are
        // then rejected just below.
        foreach (var file in files.OrderBy(value => value?.Path, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(value => value?.Path, StringComparer.Ordinal))
        {
            ArgumentNullException.ThrowIfNull(file);
            Append(hash, file.Path);
            hash.AppendData(Field);
            // Invariant culture keeps a size of 1234 as "1234" on every locale.
            Append(hash, file.Size.ToString(CultureInfo.InvariantCulture));
            hash.AppendData(Field);
            Append(hash, file.Sha256);
            hash.AppendData(Record);
        }

        // Lowercased to the 64-digit form that RequireSha256 accepts.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void Append(IncrementalHash hash, string value)
    {
        hash.AppendData(Encoding.UTF8.GetBytes(value));
    }
}
