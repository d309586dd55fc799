using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;

namespace CollabFab
{
    /// <summary>
    /// One building unit (a box) as it travels between the clients and the server.
    /// </summary>
    public class Unit
    {
        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("designer")]
        public string? Designer { get; set; }

        [JsonProperty("modifier")]
        public string? Modifier { get; set; }

        [JsonProperty("builder")]
        public string? Builder { get; set; }

        [JsonProperty("inspector")]
        public string? Inspector { get; set; }

        [JsonProperty("remover")]
        public string? Remover { get; set; }

        [JsonProperty("restorer")]
        public string? Restorer { get; set; }

        /// <summary>
        /// Width, depth and height.
        /// </summary>
        [JsonProperty("dimensions")]
        public double[]? Dimensions { get; set; }

        /// <summary>
        /// Wire form of Plane: origin, then rotation from WorldXY as a quaternion (w, x, y, z).
        /// </summary>
        [JsonProperty("pose")]
        public double[]? Pose { get; set; }

        [JsonProperty("designer_view_pose")]
        public double[]? DesignerViewPose { get; set; }

        [JsonProperty("modifier_view_pose")]
        public double[]? ModifierViewPose { get; set; }

        /// <summary>
        /// Placement as Rhino Plane; not serialized, Pose is what goes on the wire.
        /// </summary>
        [JsonIgnore]
        public Plane? Plane { get; set; }

        [JsonProperty("color")]
        public System.Drawing.Color Color { get; set; }

        [JsonProperty("instance_type")]
        public InstanceType InstanceType { get; set; }

        [JsonProperty("status")]
        public Status Status { get; set; }

        [JsonProperty("reachability")]
        public Reachability Reachability { get; set; }

        [JsonProperty("removed")]
        public bool Removed { get; set; }

        [JsonProperty("created_date")]
        public DateTimeOffset? CreatedDate { get; set; }

        [JsonProperty("modified_date")]
        public DateTimeOffset? ModifiedDate { get; set; }

        [JsonProperty("built_date")]
        public DateTimeOffset? BuiltDate { get; set; }

        [JsonProperty("confirmed_date")]
        public DateTimeOffset? ConfirmedDate { get; set; }

        [JsonProperty("inspected_date")]
        public DateTimeOffset? InspectedDate { get; set; }

        [JsonProperty("removal_date")]
        public DateTimeOffset? RemovalDate { get; set; }

        [JsonProperty("restore_date")]
        public DateTimeOffset? RestoreDate { get; set; }

        [JsonProperty("comment_messages")]
        public List<string>? CommentMessages { get; set; }

        [JsonProperty("connections")]
        public List<Guid>? Connections { get; set; }

        [JsonProperty("materials")]
        public List<string>? Materials { get; set; }

        [JsonProperty("tags")]
        public List<string>? Tags { get; set; }

        [JsonProperty("cost")]
        public double? Cost { get; set; }

        [JsonProperty("weight")]
        public double? Weight { get; set; }

        [JsonProperty("priority")]
        public int? Priority { get; set; }

        /// <summary>
        /// [x, y, z, qw, qx, qy, qz]: the origin times scale, then the rotation from WorldXY to the
        /// plane, the pose layout the motion planners take.
        /// </summary>
        public static double[] PlaneToPose(Plane plane, double scale = 1.0)
        {
            var rotation = Quaternion.Rotation(Rhino.Geometry.Plane.WorldXY, plane);
            return new[]
            {
                plane.OriginX * scale, plane.OriginY * scale, plane.OriginZ * scale,
                rotation.A, rotation.B, rotation.C, rotation.D
            };
        }

        /// <summary>
        /// The plane a pose describes, or null for a missing pose or one that is not 7 long.
        /// </summary>
        public static Plane? PoseToPlane(double[]? pose)
        {
            if (pose is null || pose.Length != 7) return null;
            new Quaternion(pose[3], pose[4], pose[5], pose[6]).GetRotation(out Plane plane);
            plane.Origin = new Point3d(pose[0], pose[1], pose[2]);
            return plane;
        }

        /// <summary>
        /// Pose of the active view's camera frame, or null when there is no view.
        /// </summary>
        public static double[]? GetDesignerViewFromRhinoView()
        {
            var viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
            if (viewport is null || !viewport.GetCameraFrame(out var frame)) return null;
            return PlaneToPose(frame);
        }
    }
}
