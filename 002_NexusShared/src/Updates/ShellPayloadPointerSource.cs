/*
 * None is the first member and so the default value.
 */
namespace Nexus.Shared.Updates;

public enum ShellPayloadPointerSource
{
    None,
    Primary,
    Backup
}
