using System;

namespace Nexus.Shared.IPC
{
    /// <summary>
    /// Kontrollü HKCU giriş çerçevesi. Mutasyona key handle, path, async callback veya Windows error metni girmez.
    /// </summary>
    public sealed class ShellRegistryPolicyMutation
    {
        /// <summary>
        /// Slot is never null because it defaults to empty, but EntryName and OwnershipId have no
        /// default and may be null.
        /// </summary>
        public string Slot { get; set; } = string.Empty;
        public string EntryName { get; set; }
        public bool Restore { get; set; }
        public long ExpiresAtUnixMs { get; set; }
        public string OwnershipId { get; set; }
        /// <summary>
        /// Expected and Desired may each be null, so a mutation can carry one value, both, or
        /// neither.
        /// </summary>
        public ShellRegistryPolicyValue? Expected { get; set; }
        public ShellRegistryPolicyValue? Desired { get; set; }
    }

    public sealed class ShellRegistryPolicyValue
    {
        public uint ValueType { get; set; }
        /// <summary>
        /// DataBase64 defaults to empty, so an unset payload decodes to zero bytes, not null.
        /// </summary>
        public string DataBase64 { get; set; } = string.Empty;
    }
}
