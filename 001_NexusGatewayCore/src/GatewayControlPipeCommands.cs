/*
 * Fixed command strings for the control pipe; both sides must match these lowercase, hyphenated
 * spellings exactly.
 */
namespace Nexus.Gateway.Core;

public static class GatewayControlPipeCommands
{
    public const string GetStatus = "get-status";
    public const string Pair = "pair";
    public const string Unpair = "unpair";
    public const string SwitchCloudProfile = "switch-cloud-profile";
    public const string DrainAndStop = "drain-and-stop";
}
