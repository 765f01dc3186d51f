// Stand-in for the Unity engine: only the members that FleetTail and its example call, with real
// vector and transform maths. It renders nothing and runs no physics.
using System;

namespace UnityEngine {
    public class Object {
        /// <summary>
        /// This stub tests only for null. Unity's operator also gives false for an object that has
        /// been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) { return o != null; }
    }

    public class MonoBehaviour : Object {
        public Transform transform { get; } = new Transform();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute {
        public DefaultExecutionOrderAttribute(int order) { }
    }

    public static class Debug {
        /// <summary>
        /// This stub writes to standard output, where the tests capture it. Unity's Debug.Log
        /// writes to the editor console and the player log instead.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public float sqrMagnitude { get { return Dot(this, this); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }
        public static Vector3 operator -(Vector3 a, Vector3 b) {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
        public static Vector3 operator *(Vector3 a, float d) {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        internal static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// Removes from v its component along normal.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) {
            float n = Dot(normal, normal);
            return n == 0f ? v : v - normal * (Dot(v, normal) / n);
        }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    /// <summary>
    /// A position and an orientation given by three orthonormal axes; scale is always one.
    /// </summary>
    public class Transform {
        public Vector3 position;
        public Vector3 right = new Vector3(1f, 0f, 0f);
        public Vector3 up = new Vector3(0f, 1f, 0f);
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Vector3 TransformPoint(Vector3 p) {
            return position + right * p.x + up * p.y + forward * p.z;
        }

        public Vector3 InverseTransformPoint(Vector3 p) {
            Vector3 d = p - position;
            return new Vector3(Vector3.Dot(d, right), Vector3.Dot(d, up), Vector3.Dot(d, forward));
        }
    }

    public class Rigidbody : Object {
        public float mass;
        public bool isKinematic;
        public Vector3 worldCenterOfMass;
    }
}
