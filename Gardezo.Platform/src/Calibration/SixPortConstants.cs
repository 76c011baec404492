/*
 * Holds the constants of a six-port calibration, namely the real arrays F, G, H and q, the real
 * value Kpwr, and the complex values A and RhoRef. It converts them to and from a flat byte
 * sequence. Serialize and Deserialize walk the fields in the same fixed order with a single
 * precision taken from the caller's queue. The array lengths from the initializers therefore
 * define the byte layout and must match between writer and reader.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Gardezo.Platform.Calibration
{
	[Preserve(AllMembers=true)]
	public class SixPortConstants : Serializer.ISerializable
	{
		/// <summary>
		/// The layout is 4 + 4 + 3 + 3 doubles, then Kpwr, then 4 + 1 complex values: 15 doubles
		/// and 5 complex numbers in all.
		/// </summary>
		public double[] F = new double[4];
		public double[] G = new double[4];
		public double[] H = new double[3];
		public double[] q = new double[3];
		public double Kpwr;
		
		public ComplexNumber[] A = new ComplexNumber[4];
		public ComplexNumber RhoRef;

		public byte[] Serialize(Queue<Serializer.Precision> precisions)
		{
			List<byte> bytes = new List<byte>();
		
			// Only the first queued precision is taken and applies to every double, or AsIs when
			// the queue is empty.
			Serializer.Precision precision = Serializer.Precision.AsIs;
			if (precisions.Count > 0)
			{
				precision = precisions.Dequeue();
			}
			// Both parts of each complex value get that same precision, and a new queue is built
			// per value so every complex number receives the pair.
			Serializer.Precision[] precision2 = new Serializer.Precision[] { precision, precision };
			
			// Add F, G, H, and q
			foreach (var a in new double[][] { F, G, H, q })
			{
				foreach (var b in a)
				{
					bytes.AddRange(Serializer.Serialize(b, precision));
				}
			}
			
			// Add the calibration pwr
			bytes.AddRange(Serializer.Serialize(Kpwr, precision));
			
			// Finally add A and rhoRef
			for (int i = 0; i < A.Length; ++i)
			{
				bytes.AddRange(Serializer.Serialize(A[i], new Queue<Serializer.Precision>(precision2)));
			}
			bytes.AddRange(Serializer.Serialize(RhoRef, new Queue<Serializer.Precision>(precision2)));
			
			return bytes.ToArray();
		}
		
		public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
		{
			Serializer.Precision precision = Serializer.Precision.AsIs;
			if (precisions.Count > 0)
			{
				precision = precisions.Dequeue();
			}
			Serializer.Precision[] precision2 = new Serializer.Precision[] { precision, precision };
													
			foreach (var a in new double[][] { F, G, H, q })
			{
				// Filling through a works because it refers to the same array object as F, G, H or
				// q; each array's current length decides how many values are read.
				for (int i = 0; i < a.Length; ++i)
				{
					a[i] = Serializer.Deserialize<double>(bytes, ref index, precision);
				}
			}
			
			// Read the calibration pwr
			Kpwr = Serializer.Deserialize<double>(bytes, ref index, precision);
			
			// Finally read A and rhoRef
			for (int i = 0; i < A.Length; ++i)
			{
				// version reaches only the complex-value reads; the doubles are read without it.
				A[i] = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Serializer.Precision>(precision2), version);
			}
			RhoRef = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Serializer.Precision>(precision2), version);
		}
		
		
		public override string ToString()
		{
			// Prints F and G as rows of four and H as a row of three, each to three decimals, then
			// RhoRef through its own ToString; q, Kpwr and A are left out.
			return string.Format("{0:0.000}, {1:0.000}, {2:0.000}, {3:0.000}\n{4:0.000}, {5:0.000}, {6:0.000}, {7:0.000}\n{8:0.000}, {9:0.000}, {10:0.000}\n {11}", F[0],F[1],F[2],F[3],G[0],G[1],G[2],G[3],H[0],H[1],H[2],RhoRef);
		}
		
		/// <summary>
		/// Checks F, G, H and both parts of RhoRef for NaN; q, Kpwr and A are not examined. The
		/// fixed counts 4, 4 and 3 match the initial array lengths.
		/// </summary>
		public static bool IsNaN(SixPortConstants c)
		{
			int i;
			
			for (i = 0; i < 4; ++i)
			{
				if (Double.IsNaN(c.F[i])) return true;
			}
			
			for (i = 0; i < 4; ++i)
			{	
				if (Double.IsNaN(c.G[i])) return true;
			}
			
			for (i = 0; i < 3; ++i)
			{	
				if (Double.IsNaN(c.H[i])) return true;
			}
			
			if (Double.IsNaN(c.RhoRef.Real) || Double.IsNaN(c.RhoRef.Imag)) return true;
			
			return false;
		}
	}
}
