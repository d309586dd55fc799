using System;
using Newtonsoft.Json;

namespace CollabFab
{
    /// <summary>
    /// Gripper command carried in Message.gripper_state and keyed to a robot by RobotKey.
    /// </summary>
    public class GripperAction
    {
        [JsonProperty("finger_distance")]
        public required Double FingerDistance { get; set; }
        
        /// <summary>
        /// Approach defaults to 0.0 both here and in the constructor, so it is only null when set
        /// explicitly.
        /// </summary>
        [JsonProperty("approach")]
        public Double? Approach { get; set; } = 0.0;
        
        [JsonProperty("robot_key")]
        public required int RobotKey { get; set; }


        /// <summary>
        /// Because FingerDistance and RobotKey are required members, object-initializer callers
        /// must still set them even though this constructor assigns them.
        /// </summary>
        public GripperAction(Double FingerDistance, int RobotKey, Double Approach = 0.0)
        {
            this.FingerDistance = FingerDistance;
            this.RobotKey = RobotKey;
            this.Approach = Approach;
        }

        /// <summary>
        /// Serializes with Newtonsoft, as the other messages do, so keys come out as the wire names
        /// finger_distance, approach and robot_key.
        /// </summary>
        public string ToJson() => JsonConvert.SerializeObject(this);
    }
    
}
