// A plain stand-in for the Godot engine, which cannot be had on this machine: the math types
// the game's scripts use, written from their calls. Rotations are Godot's YXZ Euler order.
using System;

namespace Godot
{
	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y) { X = x; Y = y; }

		public static Vector2 Zero => new(0, 0);

		public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	}

	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

		public static Vector3 Zero => new(0, 0, 0);
		public static Vector3 Up => new(0, 1, 0);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
		public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
		public static Vector3 operator *(float s, Vector3 v) => v * s;
		public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);

		internal readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
		public readonly float LengthSquared() => Dot(this);
		public readonly float Length() => MathF.Sqrt(LengthSquared());

		public readonly Vector3 Normalized()
		{
			float length = Length();
			return length == 0 ? Zero : this / length;
		}

		public readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

		// Rodrigues' rotation about a unit axis.
		public readonly Vector3 Rotated(Vector3 axis, float angle)
		{
			float c = MathF.Cos(angle), s = MathF.Sin(angle);
			return this * c + axis.Cross(this) * s + axis * (axis.Dot(this) * (1 - c));
		}

		public override readonly string ToString() => FormattableString.Invariant($"({X:0.00}, {Y:0.00}, {Z:0.00})");
	}

	/// <summary>A rotation, as its three column vectors.</summary>
	public struct Basis
	{
		public Vector3 X;
		public Vector3 Y;
		public Vector3 Z;

		internal Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }

		internal static Basis FromAxisAngle(Vector3 axis, float angle) =>
			new(new Vector3(1, 0, 0).Rotated(axis, angle), new Vector3(0, 1, 0).Rotated(axis, angle), new Vector3(0, 0, 1).Rotated(axis, angle));

		// Y, then X, then Z: Ry * Rx * Rz.
		internal static Basis FromEuler(Vector3 e) =>
			FromAxisAngle(new(0, 1, 0), e.Y) * FromAxisAngle(new(1, 0, 0), e.X) * FromAxisAngle(new(0, 0, 1), e.Z);

		internal readonly Vector3 GetEuler()
		{
			// Row 1, column 2 is −sin(x).
			float m12 = Z.Y;
			if (MathF.Abs(m12) < 0.9999f)
			{
				return new(MathF.Asin(-m12), MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y));
			}
			return new(m12 < 0 ? MathF.PI / 2 : -MathF.PI / 2, MathF.Atan2(-X.Z, X.X), 0);
		}

		internal readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));

		public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
		public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
	}

	public struct Transform3D
	{
		public Basis Basis;
		public Vector3 Origin;

		internal Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

		// The stand-in has no scale, so the basis inverts by transposing.
		internal readonly Transform3D AffineInverse()
		{
			Basis inverse = Basis.Transposed();
			return new(inverse, inverse * -Origin);
		}

		public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
	}

	public static class Mathf
	{
		public const float Pi = MathF.PI;

		public static float Sin(float s) => MathF.Sin(s);
		public static double Sin(double s) => Math.Sin(s);
		public static float Cos(float s) => MathF.Cos(s);
		public static double Cos(double s) => Math.Cos(s);
	}
}
