// Stand-in for UnityEngine.Vector2: real 2D vector arithmetic.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Vector2, this defines no addition, subtraction or equality operators.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }
}
