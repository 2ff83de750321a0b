// Stand-in for the engine's math types (vectors, quaternions, Mathf, Color, Ray, Random).
// These compute for real so plug-in logic can run and be tested, but this is not the engine.
// Conventions follow the engine: left-handed, X right, Y up, Z forward, angles in degrees.

using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator *(Vector2 vector, float scale)
        {
            return new Vector2(vector.x * scale, vector.y * scale);
        }

        public static bool operator ==(Vector2 a, Vector2 b)
        {
            // Exact per component here, while the engine's Vector2 == is tolerant like Vector3's:
            // (0, 0) against (0, 1e-6) is unequal here but equal in the engine.
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vector2 a, Vector2 b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
        }
    }

    public struct Vector3 : IEquatable<Vector3>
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            return vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float magnitudeA = a.magnitude;
            float magnitudeB = b.magnitude;
            // Without a direction on either end there is nothing to rotate, so a straight blend is
            // the only sensible answer.
            if (magnitudeA < 1e-5f || magnitudeB < 1e-5f)
            {
                return Lerp(a, b, t);
            }
            Vector3 directionA = a / magnitudeA;
            Vector3 directionB = b / magnitudeB;
            float cosine = Mathf.Clamp(Dot(directionA, directionB), -1f, 1f);
            if (cosine > 0.9999f)
            {
                return Lerp(a, b, t);
            }
            Vector3 axis = Cross(directionA, directionB);
            if (axis.sqrMagnitude < 1e-10f)
            {
                // Opposite directions leave the rotation plane undefined; any axis perpendicular to the start will do.
                axis = Cross(directionA, up);
                if (axis.sqrMagnitude < 1e-6f)
                {
                    axis = Cross(directionA, right);
                }
            }
            float angle = MathF.Acos(cosine) * Mathf.Rad2Deg * t;
            Vector3 direction = Quaternion.AngleAxis(angle, axis) * directionA;
            return direction * (magnitudeA + (magnitudeB - magnitudeA) * t);
        }

        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15f)
            {
                return 0f;
            }
            float cosine = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
            return MathF.Acos(cosine) * Mathf.Rad2Deg;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 vector)
        {
            return new Vector3(-vector.x, -vector.y, -vector.z);
        }

        public static Vector3 operator *(Vector3 vector, float scale)
        {
            return new Vector3(vector.x * scale, vector.y * scale, vector.z * scale);
        }

        public static Vector3 operator /(Vector3 vector, float divisor)
        {
            return new Vector3(vector.x / divisor, vector.y / divisor, vector.z / divisor);
        }

        // Tolerant on purpose, like the engine, so positions that differ only by float noise compare equal.
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude < 1e-10f;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        // Exact, unlike ==, so that equal values always share a hash code.
        public bool Equals(Vector3 other)
        {
            return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        }

        public override bool Equals(object other)
        {
            return other is Vector3 vector && Equals(vector);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 unitAxis = axis.normalized;
            if (unitAxis.sqrMagnitude == 0f)
            {
                return identity;
            }
            float halfAngle = angle * Mathf.Deg2Rad * 0.5f;
            float sine = MathF.Sin(halfAngle);
            return new Quaternion(unitAxis.x * sine, unitAxis.y * sine, unitAxis.z * sine, MathF.Cos(halfAngle));
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            // Roll about Z is applied first, then pitch about X, then yaw about Y.
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public Vector3 eulerAngles
        {
            get
            {
                // Double precision because near +/-90 pitch yaw and roll come from ratios of tiny matrix terms.
                double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
                if (length < 1e-20)
                {
                    return Vector3.zero;
                }
                double qx = x / length, qy = y / length, qz = z / length, qw = w / length;
                // Entries of the rotation matrix R = Ry * Rx * Rz that the decomposition needs.
                double m00 = 1.0 - 2.0 * (qy * qy + qz * qz);
                double m02 = 2.0 * (qx * qz + qy * qw);
                double m10 = 2.0 * (qx * qy + qz * qw);
                double m11 = 1.0 - 2.0 * (qx * qx + qz * qz);
                double m12 = 2.0 * (qy * qz - qx * qw);
                double m20 = 2.0 * (qx * qz - qy * qw);
                double m22 = 1.0 - 2.0 * (qx * qx + qy * qy);
                double cosinePitch = Math.Sqrt(m10 * m10 + m11 * m11);
                double pitch = Math.Atan2(-m12, cosinePitch);
                double yaw;
                double roll;
                if (cosinePitch > 1e-9)
                {
                    yaw = Math.Atan2(m02, m22);
                    roll = Math.Atan2(m10, m11);
                }
                else
                {
                    // Gimbal lock: yaw and roll share one axis, so put all of it into yaw.
                    yaw = Math.Atan2(-m20, m00);
                    roll = 0.0;
                }
                const double degreesPerRadian = 180.0 / Math.PI;
                return new Vector3(WrapDegrees(pitch * degreesPerRadian), WrapDegrees(yaw * degreesPerRadian),
                    WrapDegrees(roll * degreesPerRadian));
            }
        }

        private static float WrapDegrees(double angle)
        {
            float wrapped = (float)(angle % 360.0);
            if (wrapped < 0f)
            {
                wrapped += 360f;
            }
            // Adding 360 to a tiny negative value rounds up to exactly 360, and -0 would print as "-0.00"; both mean 0.
            return wrapped >= 360f || wrapped == 0f ? 0f : wrapped;
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 forwardAxis = forward.normalized;
            if (forwardAxis.sqrMagnitude == 0f)
            {
                // A zero forward gives identity silently here; the engine also returns identity
                // but logs that the look rotation viewing vector is zero.
                return identity;
            }
            Vector3 rightAxis = Vector3.Cross(upwards.normalized, forwardAxis);
            if (rightAxis.sqrMagnitude < 1e-10f)
            {
                // Looking along the up hint: keep world right when possible so this reads as a plain pitch up or down.
                Vector3 fallback = MathF.Abs(forwardAxis.x) < 0.9f ? Vector3.right : Vector3.forward;
                rightAxis = fallback - forwardAxis * Vector3.Dot(fallback, forwardAxis);
            }
            rightAxis = rightAxis.normalized;
            Vector3 upAxis = Vector3.Cross(forwardAxis, rightAxis);

            // The basis vectors are the columns of the rotation matrix.
            float m00 = rightAxis.x, m01 = upAxis.x, m02 = forwardAxis.x;
            float m10 = rightAxis.y, m11 = upAxis.y, m12 = forwardAxis.y;
            float m20 = rightAxis.z, m21 = upAxis.z, m22 = forwardAxis.z;
            float trace = m00 + m11 + m22;
            Quaternion result;
            // Branch on the largest diagonal term so the square root never gets near zero.
            if (trace > 0f)
            {
                float scale = MathF.Sqrt(trace + 1f) * 2f;
                result = new Quaternion((m21 - m12) / scale, (m02 - m20) / scale, (m10 - m01) / scale, 0.25f * scale);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float scale = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                result = new Quaternion(0.25f * scale, (m01 + m10) / scale, (m02 + m20) / scale, (m21 - m12) / scale);
            }
            else if (m11 > m22)
            {
                float scale = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                result = new Quaternion((m01 + m10) / scale, 0.25f * scale, (m12 + m21) / scale, (m02 - m20) / scale);
            }
            else
            {
                float scale = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                result = new Quaternion((m02 + m20) / scale, (m12 + m21) / scale, 0.25f * scale, (m10 - m01) / scale);
            }
            return Normalized(result);
        }

        private static Quaternion Normalized(Quaternion rotation)
        {
            float length = MathF.Sqrt(Dot(rotation, rotation));
            if (length < 1e-10f)
            {
                return identity;
            }
            return new Quaternion(rotation.x / length, rotation.y / length, rotation.z / length, rotation.w / length);
        }

        public static Quaternion Inverse(Quaternion rotation)
        {
            float lengthSquared = Dot(rotation, rotation);
            if (lengthSquared < 1e-20f)
            {
                return identity;
            }
            return new Quaternion(-rotation.x / lengthSquared, -rotation.y / lengthSquared,
                -rotation.z / lengthSquared, rotation.w / lengthSquared);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float cosine = Dot(a, b);
            // q and -q are the same rotation; flipping b picks the shorter of the two arcs.
            if (cosine < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                cosine = -cosine;
            }
            float weightA;
            float weightB;
            if (cosine > 0.9995f)
            {
                // Nearly identical: the sine ratio would divide by almost zero, and a linear
                // blend is indistinguishable.
                weightA = 1f - t;
                weightB = t;
            }
            else
            {
                float angle = MathF.Acos(cosine);
                float sine = MathF.Sin(angle);
                weightA = MathF.Sin((1f - t) * angle) / sine;
                weightB = MathF.Sin(t * angle) / sine;
            }
            return Normalized(new Quaternion(
                a.x * weightA + b.x * weightB,
                a.y * weightA + b.y * weightB,
                a.z * weightA + b.z * weightB,
                a.w * weightA + b.w * weightB));
        }

        public static float Dot(Quaternion a, Quaternion b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float cosine = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            return cosine > 0.999999f ? 0f : MathF.Acos(cosine) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            // Expanded form of q * v * conjugate(q): v + 2w(u x v) + 2u x (u x v), with u the vector part.
            Vector3 vectorPart = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 twiceCross = Vector3.Cross(vectorPart, point) * 2f;
            return point + twiceCross * rotation.w + Vector3.Cross(vectorPart, twiceCross);
        }

        public static bool operator ==(Quaternion a, Quaternion b)
        {
            return Dot(a, b) > 0.999999f;
        }

        public static bool operator !=(Quaternion a, Quaternion b)
        {
            return !(a == b);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Sin(float radians)
        {
            return MathF.Sin(radians);
        }

        public static float Tan(float radians)
        {
            return MathF.Tan(radians);
        }

        public static float Asin(float value)
        {
            return MathF.Asin(value);
        }

        public static float Atan2(float y, float x)
        {
            return MathF.Atan2(y, x);
        }

        public static float Sqrt(float value)
        {
            return MathF.Sqrt(value);
        }

        public static float Abs(float value)
        {
            return MathF.Abs(value);
        }

        public static float Exp(float power)
        {
            return MathF.Exp(power);
        }

        public static float Sign(float value)
        {
            return value >= 0f ? 1f : -1f;
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return from + (to - from) * t;
        }

        public static int CeilToInt(float value)
        {
            return (int)MathF.Ceiling(value);
        }

        // Halves round to even, as the engine does.
        public static int RoundToInt(float value)
        {
            return (int)MathF.Round(value);
        }

        public static float PerlinNoise(float x, float y)
        {
            // The output has the same shape as the engine's but uses its own gradients, so the
            // value for a given x and y differs from the engine's; it is also clamped to 0..1,
            // where the engine's may stray slightly outside.
            float cellX = MathF.Floor(x);
            float cellY = MathF.Floor(y);
            int latticeX = (int)cellX;
            int latticeY = (int)cellY;
            float offsetX = x - cellX;
            float offsetY = y - cellY;
            float fadeX = offsetX * offsetX * offsetX * (offsetX * (offsetX * 6f - 15f) + 10f);
            float fadeY = offsetY * offsetY * offsetY * (offsetY * (offsetY * 6f - 15f) + 10f);
            float bottom = LerpUnclamped(
                GradientDot(latticeX, latticeY, offsetX, offsetY),
                GradientDot(latticeX + 1, latticeY, offsetX - 1f, offsetY),
                fadeX);
            float top = LerpUnclamped(
                GradientDot(latticeX, latticeY + 1, offsetX, offsetY - 1f),
                GradientDot(latticeX + 1, latticeY + 1, offsetX - 1f, offsetY - 1f),
                fadeX);
            float noise = LerpUnclamped(bottom, top, fadeY);
            // With unit gradients the raw value stays within about +/- sqrt(1/2); rescale that span to 0..1.
            return Clamp01(0.5f + noise * 0.70710678f);
        }

        private static float LerpUnclamped(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static float GradientDot(int latticeX, int latticeY, float offsetX, float offsetY)
        {
            // Integer hash of the lattice point picks one of eight unit gradients; fixed constants
            // keep it deterministic.
            uint hash = unchecked((uint)latticeX * 0x8DA6B343u ^ (uint)latticeY * 0xD8163841u);
            hash ^= hash >> 15;
            hash = unchecked(hash * 0x2C1B3C6Du);
            hash ^= hash >> 12;
            hash = unchecked(hash * 0x297A2D39u);
            hash ^= hash >> 15;
            float angle = (hash & 7u) * (PI * 0.25f);
            return MathF.Cos(angle) * offsetX + MathF.Sin(angle) * offsetY;
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);

        public bool Equals(Color other)
        {
            return r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        }

        public override bool Equals(object other)
        {
            return other is Color color && Equals(color);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(r, g, b, a);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Ray
    {
        private Vector3 storedDirection;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            storedDirection = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction => storedDirection;

        public Vector3 GetPoint(float distance)
        {
            return origin + storedDirection * distance;
        }
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        public static float Range(float min, float max)
        {
            // NextDouble stays below 1, so max is not returned except by float rounding, whereas
            // the engine's float Range can return max; the unseeded System.Random also makes runs
            // unrepeatable and the numbers unlike the engine's.
            return min + (float)generator.NextDouble() * (max - min);
        }
    }
}
