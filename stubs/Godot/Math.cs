// Stand-in for Godot's math types, with Godot's conventions: column vectors, Projection columns X..W,
// Basis built from its columns (axes) and kept as rows Row0..Row2, orthonormal Transform3D.Inverse.
using System;

namespace Godot
{
    public static class Mathf
    {
        public static float Abs(float s) => Math.Abs(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float RadToDeg(float rad) => rad * (180f / MathF.PI);
        public static float Sqrt(float s) => MathF.Sqrt(s);
    }

    public struct Vector2I(int x, int y)
    {
        public int X = x, Y = y;
    }

    public struct Vector2(float x, float y)
    {
        public float X = x, Y = y;
        public static Vector2 Zero => new(0, 0);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector3(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3 Normalized() => Length() is var length && length == 0 ? this : this / length;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(float s, Vector3 v) => v * s;
        public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float X = x, Y = y, Z = z, W = w;
        public static Vector4 operator /(Vector4 v, float s) => new(v.X / s, v.Y / s, v.Z / s, v.W / s);
    }

    public struct Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        public Vector3 Row0 = new(column0.X, column1.X, column2.X), Row1 = new(column0.Y, column1.Y, column2.Y), Row2 = new(column0.Z, column1.Z, column2.Z);
        public static Basis Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
        public Vector3 X => new(Row0.X, Row1.X, Row2.X);
        public Vector3 Y => new(Row0.Y, Row1.Y, Row2.Y);
        public Vector3 Z => new(Row0.Z, Row1.Z, Row2.Z);
        public Basis Transposed() => new(Row0, Row1, Row2);
        public static Vector3 operator *(Basis b, Vector3 v) => new(Dot(b.Row0, v), Dot(b.Row1, v), Dot(b.Row2, v));
        public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
        private static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public struct Transform3D(Basis basis, Vector3 origin)
    {
        public Basis Basis = basis;
        public Vector3 Origin = origin;
        public static Transform3D Identity => new(Basis.Identity, new Vector3());

        public Transform3D Inverse()
        {
            var inverse = Basis.Transposed();
            return new Transform3D(inverse, inverse * -Origin);
        }

        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
        public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    }

    public struct Projection(Vector4 x, Vector4 y, Vector4 z, Vector4 w)
    {
        public Vector4 X = x, Y = y, Z = z, W = w;

        public static Vector4 operator *(Projection p, Vector4 v) => new(
            p.X.X * v.X + p.Y.X * v.Y + p.Z.X * v.Z + p.W.X * v.W,
            p.X.Y * v.X + p.Y.Y * v.Y + p.Z.Y * v.Z + p.W.Y * v.W,
            p.X.Z * v.X + p.Y.Z * v.Y + p.Z.Z * v.Z + p.W.Z * v.W,
            p.X.W * v.X + p.Y.W * v.Y + p.Z.W * v.Z + p.W.W * v.W);

        // Gauss-Jordan elimination with partial pivoting on the 4x4 matrix beside the identity (m[row, column]).
        public Projection Inverse()
        {
            Vector4[] columns = [X, Y, Z, W];
            var m = new float[4, 8];
            for (int c = 0; c < 4; c++)
            {
                m[0, c] = columns[c].X; m[1, c] = columns[c].Y; m[2, c] = columns[c].Z; m[3, c] = columns[c].W;
                m[c, c + 4] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (MathF.Abs(m[r, col]) > MathF.Abs(m[pivot, col])) pivot = r;
                for (int k = 0; k < 8; k++)
                    (m[col, k], m[pivot, k]) = (m[pivot, k], m[col, k]);
                float scale = m[col, col];
                for (int k = 0; k < 8; k++) m[col, k] /= scale;
                for (int r = 0; r < 4; r++)
                {
                    float factor = m[r, col];
                    if (r == col || factor == 0) continue;
                    for (int k = 0; k < 8; k++) m[r, k] -= factor * m[col, k];
                }
            }
            Vector4 Column(int c) => new(m[0, c + 4], m[1, c + 4], m[2, c + 4], m[3, c + 4]);
            return new Projection(Column(0), Column(1), Column(2), Column(3));
        }
    }
}
