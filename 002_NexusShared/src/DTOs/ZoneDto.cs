/*
 * A zone with its id, name and available numbers, serialized by MessagePack under keys 0 to 2.
 */
using MessagePack;

namespace Nexus.Shared.DTOs
{
    [MessagePackObject]
    public class ZoneDto
    {
        [Key(0)]
        public int Id { get; set; }
        [Key(1)]
        public string Name { get; set; } = string.Empty;
        [Key(2)]
        public List<int> AvailableNumbers { get; set; } = new();
    }
}
