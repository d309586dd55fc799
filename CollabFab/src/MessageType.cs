using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CollabFab
{
    /// <summary>
    /// Kind of a Message or CuroboCall; written on the wire by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageType
    {
        None,
        GetAllUnits,
        InstantiationCreate,
        PreviewModification,
        Submit,
        FinalizationCreate,
        FinalizationModification,
        FinalizationDeletion,
        remove,
        Restore,
        RobotMotion,
        AxesSet,
        SimulatedCommand,
        CuroboCall,
        CuroboResponse
    }
}
