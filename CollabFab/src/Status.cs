using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CollabFab
{
    /// <summary>
    /// Approval state of a unit.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Status
    {
        Confirmed
    }
}
