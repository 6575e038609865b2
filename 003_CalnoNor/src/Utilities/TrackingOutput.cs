using System.Numerics;

namespace CalnoNor
{
    /// <summary>
    /// One tracking result of a device: its pose, velocities and the system time it is valid for.
    /// </summary>
    public class TrackingOutput
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.Identity;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public long systemTimestampUS;

        public TrackingOutput()
        {
        }

        public TrackingOutput(Pose pose, Vector3 velocity, Vector3 angularVelocity, long systemTimestampUS)
        {
            this.position = pose.position;
            this.rotation = pose.rotation;
            this.velocity = velocity;
            this.angularVelocity = angularVelocity;
            this.systemTimestampUS = systemTimestampUS;
        }

        public Pose ToPose()
        {
            return new Pose(position, rotation);
        }
    }
}
