/*
 * Names the gateway support-launch capability, its method, setup file name and hash metadata key,
 * with a 30-second lifetime.
 */
namespace Nexus.Shared.DTOs;

public static class GatewaySupportLaunch
{
    public const string Capability = "gateway_support_launch_v1";
    public const string Method = "LaunchGatewaySupportV1";
    public const string FileName = "RENLARA Hand Setup.exe";
    public const string HashMetadata = "BrisanexHandsSetupSha256";
    public const int LifetimeSeconds = 30;
}
