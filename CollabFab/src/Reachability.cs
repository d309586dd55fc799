using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CollabFab
{
    /// <summary>
    /// Whether the robots can reach a unit, as the motion planners answer it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Reachability
    {
        Unset,
        Unchecked,
        Reachable,
        PartialReach,
        Unreachable
    }
}
