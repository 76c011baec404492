/*
 * Carries three complex constants A, B and C and writes or reads them as consecutive serialized
 * complex numbers. Both directions hand every value the same precision pair. Bytes written with
 * one pair must therefore be read back with the same pair.
 */
using System.Collections.Generic;

using static Gardezo.Platform.Serializer;

namespace Gardezo.Platform.Calibration
{
	public class RefCalConstants : ISerializable
	{
		public ComplexNumber A;
		public ComplexNumber B;
		public ComplexNumber C;
		
		/// <summary>
		/// The default pair, used when the caller's queue does not hold exactly two precisions;
		/// both elements keep the enum's default value.
		/// </summary>
		private Precision[] m_precisions = new Precision[2];
		
		public RefCalConstants() {}		
		
		public RefCalConstants(ComplexNumber a, ComplexNumber b, ComplexNumber c)
		{
			A = a;
			B = b;
			C = c;
		}
	
		public byte[] Serialize(Queue<Precision> precision)
		{
			// If a precision is defined for the new object, use that instead of its defaults
			Precision[] precisions = m_precisions;
			// Only a queue of exactly two entries is consumed; any other count leaves the caller's
			// queue untouched and uses the defaults.
			if (precision.Count == 2)
			{
				precisions = new Precision[] { precision.Dequeue(), precision.Dequeue() };
			}
			
			List<byte> bytes = new List<byte>();	
			// Each value gets its own copy of the pair, so A, B and C are all written with the
			// same two precisions.
			bytes.AddRange(Serializer.Serialize(A, new Queue<Precision>(precisions)));
			bytes.AddRange(Serializer.Serialize(B, new Queue<Precision>(precisions)));
			bytes.AddRange(Serializer.Serialize(C, new Queue<Precision>(precisions)));
			return bytes.ToArray();
		}

		public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precision, int version)
		{
			// If a precision is defined for the new object, use that instead of its defaults
			Precision[] precisions = m_precisions;
			if (precision.Count == 2)
			{
				precisions = new Precision[] { precision.Dequeue(), precision.Dequeue() };
			}
			
			// Values are read in the order they were written, A, B, then C, each advancing index
			// past its bytes.
			A = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Precision>(precisions), 0);
			B = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Precision>(precisions), 0);
			C = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Precision>(precisions), 0);
		}
	}
}
