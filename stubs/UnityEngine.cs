// Stand-in for the game engine's API (namespace UnityEngine): only the members that the vehicle
// physics engine, the example and the tests use. Real vector maths, and a plain rigid body that
// integrates what is applied to it over one fixed step; no positions, collisions, gravity or ray
// casting.
using System;

namespace UnityEngine
{
    public class Object
    {
    }

    public sealed class WaitForFixedUpdate
    {
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return Dot(this, this); }
        }

        public float magnitude
        {
            get { return (float) Math.Sqrt(sqrMagnitude); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator *(float d, Vector3 a)
        {
            return a * d;
        }

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// The angle between two vectors in degrees, 0 to 180; 0 when either is zero.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = (float) Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);

            if (lengths < 1e-15f) return 0f;

            return (float) Math.Acos(Mathf.Clamp(Dot(from, to) / lengths, -1f, 1f)) * Mathf.Rad2Deg;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float length = axis.magnitude;

            if (length < 1e-6f) return new Quaternion {w = 1f};

            float half = angle * Mathf.Deg2Rad * 0.5f;
            Vector3 v = axis * ((float) Math.Sin(half) / length);

            return new Quaternion {x = v.x, y = v.y, z = v.z, w = (float) Math.Cos(half)};
        }

        /// <summary>
        /// Rotates the vector: v + 2w (q x v) + 2 q x (q x v), q being the rotation's vector part.
        /// </summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 q = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 t = Vector3.Cross(q, point) * 2f;

            return point + t * rotation.w + Vector3.Cross(q, t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float) (Math.PI / 180.0);
        public const float Rad2Deg = (float) (180.0 / Math.PI);

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        /// <summary>
        /// 1 for zero and above, -1 below.
        /// </summary>
        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }

        public static float Tan(float f)
        {
            return (float) Math.Tan(f);
        }

        public static float Atan(float f)
        {
            return (float) Math.Atan(f);
        }
    }

    /// <summary>
    /// Unlike Unity's Transform, a component whose forward and right follow its rotation and whose
    /// position and localPosition are tied through its parent, these are four independent fields
    /// that the host sets.
    /// </summary>
    public sealed class Transform
    {
        public Vector3 forward       = new Vector3(0f, 0f, 1f);
        public Vector3 right         = new Vector3(1f, 0f, 0f);
        public Vector3 position;
        public Vector3 localPosition;

        /// <summary>
        /// The point relative to this transform's position, along its right, up and forward axes.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 offset = point - position;
            Vector3 up = Vector3.Cross(forward, right);

            // Unity also divides by the transform's scale; here there is no scale, and up is
            // Cross(forward, right), (0, 1, 0) for the default axes.
            return new Vector3(Vector3.Dot(offset, right), Vector3.Dot(offset, up), Vector3.Dot(offset, forward));
        }
    }

    public enum ForceMode
    {
        Force,
        VelocityChange
    }

    public sealed class Rigidbody
    {
        private const float FIXED_DELTA_TIME = 0.02f;

        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float   mass = 1f;
        public Vector3 worldCenterOfMass;

        /// <summary>
        /// Changes velocity at once, by force / mass * 0.02 for ForceMode.Force; Unity applies
        /// forces at the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            velocity += Scaled(force, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // With ForceMode.Force the torque is divided by mass, where Unity uses the body's
            // inertia tensor.
            angularVelocity += Scaled(torque, mode);
        }

        private Vector3 Scaled(Vector3 value, ForceMode mode)
        {
            return mode == ForceMode.Force ? value / mass * FIXED_DELTA_TIME : value;
        }
    }

    public struct WheelHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float   forwardSlip;
        public float   sidewaysSlip;
        public Vector3 sidewaysDir;
    }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public sealed class WheelCollider
    {
        public Transform          transform = new Transform();
        public float              radius;
        public float              suspensionDistance;
        public float              steerAngle;
        public float              motorTorque;
        public WheelFrictionCurve sidewaysFriction;

        /// <summary>
        /// The ground contact, set by the host; null while the wheel touches nothing.
        /// </summary>
        public WheelHit?          groundHit;

        /// <summary>
        /// Returns whatever groundHit the host set; Unity computes the contact from the suspension
        /// ray, and motorTorque and steerAngle here are plain fields that move nothing.
        /// </summary>
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = groundHit.GetValueOrDefault();

            return groundHit.HasValue;
        }
    }
}
