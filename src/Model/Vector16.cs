using System;

namespace StreamingVisualize.Model
{
	/// <summary>
	/// A position stored as fixed-point shorts. Each component ranges from -8192 to about 8191.75
	/// meters, in steps of 0.25.
	/// </summary>
	public class Vector16
	{
		public short	iX, iY, iZ;

		public const float FACTOR = 4.0f; // 4 units = 1 meter. That's the precision of this vector.

		public static Vector16 Zero = new Vector16((short)0, (short)0, (short)0);

		public float X
		{
			get { return iX / FACTOR; }
			// The conversion to short truncates toward zero. For example, 1.3 becomes 5.2, then 5,
			// which reads back as 1.25. Values outside the short range do not keep their
			// magnitude.
			set { iX = (short)(value * FACTOR); }
		}

		public float Y
		{
			get { return iY / FACTOR; }
			set { iY = (short)(value * FACTOR); }
		}

		public float Z
		{
			get { return iZ / FACTOR; }
			set { iZ = (short)(value * FACTOR); }
		}

		public override string ToString()
		{
			return string.Format("{0:F2}, {1:F2}, {2:F2}", X, Y, Z);
		}

		public Vector16()
		{
		}

		public static float Unpack(short value)
		{
			return value / FACTOR;
		}

		public Vector16(Vector16 v)
		{
			iX = v.iX;
			iY = v.iY;
			iZ = v.iZ;
		}

		public Vector16(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}


		public Vector16(short x, short y, short z)
		{
			iX = x;
			iY = y;
			iZ = z;
		}

		public Vector16 Add(Vector16 o)
		{
			// Integer addition on shorts is unchecked by default, so a sum past 32767 wraps to a
			// negative value rather than throwing.
			return new Vector16() {iX = (short)(iX+o.iX), iY=(short)(iY+o.iY), iZ=(short)(iZ+o.iZ) };
		}

		public Vector16 Sub(Vector16 o)
		{
			return new Vector16() { iX = (short)(iX - o.iX), iY = (short)(iY - o.iY), iZ = (short)(iZ - o.iZ) };
		}

		// scales to floating point numbers. The idea here is that numbers never get as big as to overflow the 16 bit
		public Vector16 Scale(float factor)
		{
			// Scaling goes through floats, so each result is truncated to the 0.25 grid again.
			return new Vector16() { X=X*factor, Y=Y*factor, Z=Z*factor};
		}

		public float GetHighestComponent()
		{
			return Math.Max(Math.Max(X, Y), Z);
		}

		public Vector16 Min(Vector16 o)
		{
			return new Vector16() { iX = Math.Min(iX, o.iX), iY = Math.Min(iY, o.iY), iZ = Math.Min(iZ, o.iZ) };
		}

		public Vector16 Max(Vector16 o)
		{
			return new Vector16() { iX = Math.Max(iX, o.iX), iY = Math.Max(iY, o.iY), iZ = Math.Max(iZ, o.iZ) };
		}
		
		/// <summary>
		/// Returns the distance between two vectors
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		public float Dist(Vector16 o)
		{
			return (float)Math.Sqrt((X-o.X)*(X-o.X) + (Y-o.Y)*(Y-o.Y) + (Z-o.Z)*(Z-o.Z));
		}

		/// <summary>
		/// Compares our vector to another, and returns "1" if not equal
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public int CompareTo(Vector16 s)
		{
			// This only tests equality: 1 means different, 0 means equal. It is not an ordering.
			if (iX != s.iX || iY != s.iY || iZ != s.iZ)
				return 1;

			return 0;
		}

		public bool Equals(Vector16 s)
		{
			return (iX == s.iX && iY == s.iY && iZ == s.iZ);
		}
	}
}
