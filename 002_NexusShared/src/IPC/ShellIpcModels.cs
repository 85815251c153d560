/*
 * MessagePack contracts for shell IPC messages: a desktop window handle paired with a pipe
 * identifier, a timed window effect tied to a specific process instance, stop-session request and
 * result payloads, and player QR presentation request and result payloads. Each member carries an
 * explicit integer key, so the wire layout depends on the key numbers rather than on the property
 * names.
 */
using MessagePack;
using System;
using Nexus.Shared.DTOs;

namespace Nexus.Shared.IPC
{
    [MessagePackObject]
    public sealed class ShellDesktopBridge
    {
        /// <summary>
        /// Keys are positional on the wire, so renumbering or reusing a key breaks compatibility
        /// with a peer that was built against the old numbers.
        /// </summary>
        [Key(0)]
        public ulong DesktopHwnd { get; set; }

        [Key(1)]
        public string PipeId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public sealed class ShellDesktopWindowEffect
    {
        [Key(0)]
        public ulong Sequence { get; set; }

        [Key(1)]
        public long ExpiresAtUnixMs { get; set; }

        [Key(2)]
        public ulong Hwnd { get; set; }

        [Key(3)]
        public uint ProcessId { get; set; }

        /// <summary>
        /// Together with the process id, the start time pins the effect to one process instance, so
        /// a recycled id does not match.
        /// </summary>
        [Key(4)]
        public ulong ProcessStartedFileTime { get; set; }

        [Key(5)]
        public bool Restore { get; set; }
    }

    [MessagePackObject]
    public sealed class ShellIpcStopSessionRequestPayload
    {
        [Key(0)]
        public ShellTariffStopFence? Fence { get; set; }
    }

    [MessagePackObject]
    public sealed class ShellIpcStopSessionResultPayload
    {
        [Key(0)]
        public bool Success { get; set; }

        [Key(1)]
        public long? SessionId { get; set; }

        [Key(2)]
        public string? ErrorMessage { get; set; }

        [Key(3)]
        public SessionAuthorityEnvelope? SessionAuthority { get; set; }
    }

    /// <summary>
    /// Has no keyed members, so it serializes as an empty MessagePack array and acts only as a
    /// request marker.
    /// </summary>
    [MessagePackObject]
    public sealed class ShellIpcPlayerQrPresentationRequestPayload
    {
    }

    [MessagePackObject]
    public sealed class ShellIpcPlayerQrPresentationResultPayload
    {
        /// <summary>
        /// A sender that never sets the state reports "unavailable", and the nullable payload and
        /// timestamps then stay null.
        /// </summary>
        [Key(0)]
        public string State { get; set; } = "unavailable";

        [Key(1)]
        public string? Payload { get; set; }

        [Key(2)]
        public DateTime? IssuedAtUtc { get; set; }

        [Key(3)]
        public DateTime? ExpiresAtUtc { get; set; }

        [Key(4)]
        public DateTime? RefreshAtUtc { get; set; }

        [Key(5)]
        public string Protection { get; set; } = "software";
    }
}
