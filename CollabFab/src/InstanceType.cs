using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CollabFab
{
    /// <summary>
    /// Whether a unit is only in the model or has been executed by a robot.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstanceType
    {
        ModelInstance,
        Executed
    }
}
