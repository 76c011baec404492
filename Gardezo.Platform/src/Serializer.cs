/*
 * Converts primitives, DateTime, strings, enums, one-dimensional arrays and ISerializable objects
 * to and from a compact byte layout that carries no type tags, so a reader must request the same
 * types in the same order the writer produced them. A float or double is written either as an IEEE
 * float or double or as a scaled integer whose width, sign and multiplier come from the precision
 * table. Precisions arrive as a queue: each float or double consumes one entry, each array element
 * gets its own copy, and ISerializable implementations receive the queue so their members consume
 * entries in turn. Deserialize moves a shared index forward as it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Platform
{
    /// <summary>
    /// Every member is static; the only shared state is the read-only precision table.
    /// </summary>
    public class Serializer
    {
        #region Structs, Enums, & Constants

        // The precision of the data to serialize
        public enum Precision : byte
        {
            /// <summary>
            /// Keeps a float as 4 bytes and a double as 8 bytes.
            /// </summary>
            AsIs,
            /// <summary>
            /// Writes either a float or a double as a 4-byte IEEE single, narrowing a double.
            /// </summary>
            Single,
            /// <summary>
            /// Writes either type as an 8-byte IEEE double.
            /// </summary>
            Double,
            /// <summary>
            /// Each value from here down is a fixed-point encoding, and its width, sign and
            /// multiplier are looked up in _precisions.
            /// </summary>
            Signed_16bit_0DP,
            Unsigned_16bit_0DP,
            Signed_16bit_1DP,
            Unsigned_16bit_1DP,
            Signed_16bit_2DP,
            Unsigned_16bit_2DP,
            Signed_32bit_0DP,
            Unsigned_32bit_0DP,
            Signed_32bit_1DP,
            Unsigned_32bit_1DP,
            Signed_32bit_2DP,
            Unsigned_32bit_2DP,
            Signed_32bit_3DP,
            Unsigned_32bit_3DP,
            Signed_32bit_4DP,
            Unsigned_32bit_4DP,
            Round1,
            Round10,
            Millionths,
            Nanos,
            BP26
        }

        // Data about data precisions
        private static readonly Dictionary<Precision, PrecisionData> _precisions = new Dictionary<Precision, PrecisionData>()
        {
            { Precision.Signed_16bit_0DP, new PrecisionData(true, 16, 1) },
            { Precision.Unsigned_16bit_0DP, new PrecisionData(false, 16, 1) },

            { Precision.Signed_16bit_1DP, new PrecisionData(true, 16, 10) },
            { Precision.Unsigned_16bit_1DP, new PrecisionData(false, 16, 10) },

            { Precision.Signed_16bit_2DP, new PrecisionData(true, 16, 100) },
            { Precision.Unsigned_16bit_2DP, new PrecisionData(false, 16, 100) },

            { Precision.Signed_32bit_0DP, new PrecisionData(true, 32, 1) },
            { Precision.Unsigned_32bit_0DP, new PrecisionData(false, 32, 1) },

            { Precision.Signed_32bit_1DP, new PrecisionData(true, 32, 10) },
            { Precision.Unsigned_32bit_1DP, new PrecisionData(false, 32, 10) },

            { Precision.Signed_32bit_2DP, new PrecisionData(true, 32, 100) },
            { Precision.Unsigned_32bit_2DP, new PrecisionData(false, 32, 100) },

            { Precision.Signed_32bit_3DP, new PrecisionData(true, 32, 1000) },
            { Precision.Unsigned_32bit_3DP, new PrecisionData(false, 32, 1000) },

            { Precision.Signed_32bit_4DP, new PrecisionData(true, 32, 10000) },
            { Precision.Unsigned_32bit_4DP, new PrecisionData(false, 32, 10000) },

            { Precision.Round1, new PrecisionData(true, 32, 1) },
            { Precision.Round10, new PrecisionData(true, 32, 10) },
            { Precision.Millionths, new PrecisionData(true, 64, 1000000) },
            { Precision.Nanos, new PrecisionData(true, 64, 1000000000) },
            // Binary fixed point with 26 fractional bits.
            { Precision.BP26, new PrecisionData(true, 64, 1 << 26) },
        };

        // Information about a data precision
        private record PrecisionData(
            bool Signed, // true: signed, false: unsigned
            byte Size, // size of data type in bits
            int Multiplier // value to multiply serialized data by (for fixed point)
        );
        #endregion

        #region Member Variables
        // The default precision to serialize floating point data
        private const Precision DEFAULT_PRECISION = Precision.AsIs;
        #endregion

        #region Methods
        /// <summary>
        /// Serializes an item using the specified precision
        /// </summary>
        /// <param name="item">The item to serialize</param>
        /// <param name="precision">The precision to serialize the data using</param>
        public static byte[] Serialize(object item) { return Serialize(item, DEFAULT_PRECISION); }
        /// <summary>
        /// Wraps the one precision in a queue. Any float or double after the first that draws on
        /// this same queue makes Dequeue throw InvalidOperationException, while array elements each
        /// draw on their own copy.
        /// </summary>
        public static byte[] Serialize(object item, Precision precision)
        {
            return Serialize(item, new Queue<Precision>(new[] { precision }));
        }
        /// <summary>
        /// Checks run in order. Integral types and DateTime ignore the queue and are written by
        /// BitConverter in the machine's byte order, so the reader must share that endianness.
        /// Strings, arrays, enums (as their underlying integer) and ISerializable objects follow. A
        /// null item fails every test and throws NullReferenceException at item.GetType().
        /// </summary>
        public static byte[] Serialize(object item, Queue<Precision> precisions)
        {
            // A bool takes one byte, and a byte is written as itself.
            if (item is bool bo)
                return BitConverter.GetBytes(bo);
            if (item is byte by)
                return [by];
            if (item is short shor)
                return BitConverter.GetBytes(shor);
            if (item is int integ)
                return BitConverter.GetBytes(integ);
            if (item is long lon)
                return BitConverter.GetBytes(lon);
            if (item is ushort ushor)
                return BitConverter.GetBytes(ushor);
            if (item is uint uin)
                return BitConverter.GetBytes(uin);
            if (item is ulong ulon)
                return BitConverter.GetBytes(ulon);
            // ToBinary packs the ticks and the DateTimeKind into one 8-byte long.
            if (item is DateTime dt )
                return BitConverter.GetBytes(dt.ToBinary());
            else if (item is float || item is double)
            {
                // Each float or double takes the next precision from the queue.
                var precision = precisions.Dequeue();
                byte[] result;
                // && binds tighter than ||, so this branch means AsIs with a float, or Single for
                // either type; a double under Single loses precision. Conversion failures are
                // rethrown as ArgumentException.
                if (precision == Precision.AsIs && item is float || precision == Precision.Single)
                    try { result = BitConverter.GetBytes(Convert.ToSingle(item)); }
                    catch (Exception ex) { throw new ArgumentException("Unable to convert type:" + ex.Message); }
                else if (precision == Precision.AsIs && item is double || precision == Precision.Double)
                    try { result = BitConverter.GetBytes(Convert.ToDouble(item)); }
                    catch (Exception ex) { throw new ArgumentException("Unable to convert type:" + ex.Message); }
                else
                    return SerializeFixedPoint(item, precision);
                return result;
            }
            else if (item is string str)
                return SerializeString(str);
            else if (item is Array ary)
                return SerializeArray(ary, precisions);
            else if (item is Enum enm)
                return Serialize(Convert.ChangeType(item, Enum.GetUnderlyingType(item.GetType())), precisions);
            else if (item is ISerializable iserial)
                return iserial.Serialize(precisions);
            else
                throw new ArgumentException($"Cannot serialize type '{item.GetType()}'");
        }
        #region Deserialize 
        /// <summary>
        /// Deserializes intance of type T using the specified precision
        /// </summary>
        /// <typeparam name="T">Type to deserialize</typeparam>
        /// <param name="bytes">Bytes to deserialize from</param>
        /// <param name="index">Index in byte array to begin deserializing and returns the index immediately following the deserialized item</param>
        /// <param name="precision">Precision to deserialize using</param>
        /// <returns>Deserialzed version of passed byte array</returns>
        public static T Deserialize<T>(byte[] bytes, ref int index, int version=0) { return Deserialize<T>(bytes, ref index, DEFAULT_PRECISION, version); }
        /// <summary>
        /// Precision only affects float and double targets. Every other type reads the same bytes
        /// whatever precision is given.
        /// </summary>
        public static T Deserialize<T>(byte[] bytes, ref int index, Precision precision, int version = 0)
        {
            return Deserialize<T>(bytes, ref index, new Queue<Precision>(new[] { precision }), version);
        }
        /// <summary>
        /// Reads a T starting at index and leaves index just past the bytes it consumed, so
        /// consecutive calls walk a buffer field by field. BitConverter throws if fewer bytes
        /// remain than the type needs.
        /// </summary>
        public static T Deserialize<T>(byte[] bytes, ref int index, Queue<Precision> precisions, int version = 0)
        {
            object item;
            // Reads one byte; any nonzero byte gives true.
            if (typeof(T) == typeof(bool))
                item = BitConverter.ToBoolean(bytes, index++);
            else if (typeof(T) == typeof(byte))
                item = bytes[index++];
            else if (typeof(T) == typeof(short))
            {
                item = BitConverter.ToInt16(bytes, index);
                index += 2;
            }
            else if (typeof(T) == typeof(int))
            {
                item = BitConverter.ToInt32(bytes, index);
                index += 4;
            }
            else if (typeof(T) == typeof(long))
            {
                item = BitConverter.ToInt64(bytes, index);
                index += 8;
            }
            else if (typeof(T) == typeof(ushort))
            {
                item = BitConverter.ToUInt16(bytes, index);
                index += 2;
            }
            else if (typeof(T) == typeof(uint))
            {
                item = BitConverter.ToUInt32(bytes, index);
                index += 4;
            }
            else if (typeof(T) == typeof(ulong))
            {
                item = BitConverter.ToUInt64(bytes, index);
                index += 8;
            }
            else if (typeof(T) == typeof(DateTime))
            {
                // FromBinary restores both the ticks and the Kind from the long that ToBinary
                // wrote.
                item = DateTime.FromBinary(BitConverter.ToInt64(bytes, index));
                index += 8;
            }
            else if (typeof(T) == typeof(float) || typeof(T) == typeof(double))
            {
                // Must draw the same precision the writer used, since the bytes carry no marker of
                // which width or scale was written.
                var precision = precisions.Dequeue();
                if (precision == Precision.AsIs && typeof(T) == typeof(float) || precision == Precision.Single)
                {
                    item = BitConverter.ToSingle(bytes, index);
                    index += 4;
                }
                else if (precision == Precision.AsIs && typeof(T) == typeof(double) || precision == Precision.Double)
                {
                    item = BitConverter.ToDouble(bytes, index);
                    index += 8;
                }
                else
                    item = DeserializeFixedPoint<T>(bytes, ref index, precision);
                // item holds a float, a double, or the double from fixed point, and ChangeType
                // converts it to T. For example, a value written under Single and read as a double
                // is widened here.
                try { item = Convert.ChangeType(item, typeof(T)); }
                catch (Exception ex) { throw new ArgumentException("Unable to convert type:" + ex.Message); }
            }
            else if (typeof(T).IsEnum)
            {
                // Mirrors Serialize, which writes an enum as its underlying integer. Underlying
                // types other than these seven throw.
                var underlyingType = Enum.GetUnderlyingType(typeof(T));
                if (underlyingType == typeof(byte))
                    item = bytes[index++];
                else if (underlyingType == typeof(short))
                {
                    item = BitConverter.ToInt16(bytes, index);
                    index += 2;
                }
                else if (underlyingType == typeof(int))
                {
                    item = BitConverter.ToInt32(bytes, index);
                    index += 4;
                }
                else if (underlyingType == typeof(long))
                {
                    item = BitConverter.ToInt64(bytes, index);
                    index += 8;
                }
                else if (underlyingType == typeof(ushort))
                {
                    item = BitConverter.ToUInt16(bytes, index);
                    index += 2;
                }
                else if (underlyingType == typeof(uint))
                {
                    item = BitConverter.ToUInt32(bytes, index);
                    index += 4;
                }
                else if (underlyingType == typeof(ulong))
                {
                    item = BitConverter.ToUInt64(bytes, index);
                    index += 8;
                }
                else
                    throw new ArgumentException($"Cannot deserialize type '{typeof(T)}'");
                // Enum.ToObject accepts numbers that match no named member, so an unknown value
                // comes back as an undefined enum value rather than failing.
                item = Enum.ToObject(typeof(T), item);
            }
            else if (typeof(T).IsArray)
            {
                // Mirrors SerializeArray: a uint count, then each element with its own copy of the queue.
                var size = Deserialize<uint>(bytes, ref index);
                // The element type is only known at run time, so each element is read through a
                // reflected call to the queue overload of Deserialize.
                var elementType = typeof(T).GetElementType();
                var array = Array.CreateInstance(elementType, size);
                // Selects the overload taking (byte[], ref int, Queue<Precision>, int) and closes
                // it over the element type.
                var method = typeof(Serializer).GetMethod(nameof(Deserialize), [typeof(byte[]), typeof(int).MakeByRefType(), typeof(Queue<Precision>), typeof(int)]).MakeGenericMethod(elementType);
                for (var i = 0; i < (long)size; i++)
                {
                    // Reflection passes the ref index through the args array: it goes in at
                    // args[1], and the updated value is read back after Invoke. Each element gets
                    // a fresh copy of the queue, matching SerializeArray.
                    var args = new object[] { bytes, index, new Queue<Precision>(precisions), version };
                    array.SetValue(method.Invoke(null, args), i);
                    index = (int)args[1];
                }
                item = array;
            }
            else if (typeof(ISerializable).IsAssignableFrom(typeof(T)))
            {
                // Needs a public parameterless constructor. The new instance fills itself from
                // bytes, moves index forward, consumes precisions from the shared queue and
                // receives version unchanged.
                item = Activator.CreateInstance<T>();
                ((ISerializable)item).Deserialize(bytes, ref index, precisions, version);
            }
            else
                throw new ArgumentException($"Cannot deserialize type '{typeof(T)}'");
            // The unboxing succeeds because each branch produced a value of exactly type T.
            return (T)item;
        }
        #endregion
        /// <summary>
        /// Writes a 4-byte int holding the UTF-8 byte count, followed by those bytes. The count is
        /// in bytes, not characters: "héllo" is 6 UTF-8 bytes, giving 10 bytes in all.
        /// </summary>
        private static byte[] SerializeString(string s)
        {
            var strBytes = System.Text.Encoding.UTF8.GetBytes(s);
            var sizeBytes = Serializer.Serialize(strBytes.Length);
            var array = new byte[strBytes.Length + sizeBytes.Length];
            Buffer.BlockCopy(sizeBytes, 0, array, 0, sizeBytes.Length);
            Buffer.BlockCopy(strBytes, 0, array, sizeBytes.Length, strBytes.Length);
            return array;
        }

        /// <summary>
        /// Reads the int length prefix written by SerializeString, then decodes exactly that many
        /// bytes as UTF-8, leaving index just after the text.
        /// </summary>
        public static string DeserializeString(byte[] bytes, ref int index)
        {
            var size = Serializer.Deserialize<int>(bytes, ref index);
            var text = System.Text.Encoding.UTF8.GetString(bytes, index, size);
            index += size;
            return text;
        }

        #region SerializeFixedPoint
        /// <summary>
        /// Scales the value by the multiplier, converts it to the integer type for the table's size
        /// and sign, and writes that integer. For example, Signed_16bit_1DP with 12.34 gives 12.34
        /// × 10 = 123.4, which becomes the short 123 in 2 bytes and reads back as 12.3.
        /// </summary>
        private static byte[] SerializeFixedPoint(object item, Precision precision)
        {
            if (!(item is float || item is double))
                throw new ArgumentException($"Cannot serialize type '{item.GetType()}' to a precision");
            // Only the fixed-point precisions reach this point, and each of them has a table
            // entry.
            var precisionData = _precisions[precision];
            Type type;
            switch (precisionData.Size)
            {
                case 16: type = precisionData.Signed ? typeof(short) : typeof(ushort); break;
                case 32: type = precisionData.Signed ? typeof(int) : typeof(uint); break;
                case 64: type = precisionData.Signed ? typeof(long) : typeof(ulong); break;
                default: throw new ArgumentException($"Unsupported precision size '{precisionData.Size}'");
            }

            // ChangeType rounds to the nearest integer with ties to even, so 2.5 becomes 2. It
            // throws OverflowException when the scaled value is out of range: 4000.0 under
            // Signed_16bit_1DP gives 40000, which is over 32767, and negative values fail the same
            // way under unsigned precisions. The integer is then written by the integral branch,
            // which ignores the precision.
            try { return Serialize(Convert.ChangeType(Convert.ToDouble(item) * precisionData.Multiplier, type), precision); }
            catch (Exception ex) { throw new ArgumentException("Unable to convert type:" + ex.Message); }
        }

        /// <summary>
        /// Reads the integer width named by the table and divides it by the multiplier, returning a
        /// double that the caller converts to T. For example, BP26 reads a long and divides by 2^26
        /// = 67108864, so 33554432 gives 0.5.
        /// </summary>
        private static double DeserializeFixedPoint<T>(byte[] bytes, ref int index, Precision precision)
        {
            if (typeof(T) != typeof(float) && typeof(T) != typeof(double))
                throw new ArgumentException($"Cannot deserialize type '{typeof(T)}' to a precision");

            var precisionData = _precisions[precision];
            double item;
            switch (precisionData.Size)
            {
                // Integral reads ignore the precision passed here; it only selects the overload.
                case 16: item = precisionData.Signed ? Deserialize<short>(bytes, ref index, precision) : Deserialize<ushort>(bytes, ref index, precision); break;
                case 32: item = precisionData.Signed ? Deserialize<int>(bytes, ref index, precision) : Deserialize<uint>(bytes, ref index, precision); break;
                case 64: item = precisionData.Signed ? Deserialize<long>(bytes, ref index, precision) : Deserialize<ulong>(bytes, ref index, precision); break;
                default: throw new ArgumentException($"Unsupported precision size '{precisionData.Size}'");
            }

            return item / precisionData.Multiplier;
        }
        #endregion

        /// <summary>
        /// Writes a uint element count, then each element with its own copy of the queue, so every
        /// element starts from the same precisions. For example, an int[] {1, 2} becomes 4 + 4 + 4
        /// = 12 bytes. Arrays nested inside elements recurse through Serialize, and arrays with
        /// more than one dimension are rejected.
        /// </summary>
        private static byte[] SerializeArray(System.Array array, Queue<Precision> precisions)
        {
            if (array.Rank != 1)
                throw new ArgumentException("Only one-dimensional arrays can be serialized");
            var bytes = Serializer.Serialize((uint)array.Length).ToList();
            for (var i = 0; i < array.Length; i++)
                bytes.AddRange(Serializer.Serialize(array.GetValue(i), new Queue<Serializer.Precision>(precisions)));
            return bytes.ToArray();
        }

        /// <summary>
        /// Typed counterpart of the array branch in Deserialize: it reads the uint count, then each
        /// element with a fresh copy of the queue. Elements are read with the default version 0.
        /// </summary>
        public static T[] DeserializeArray<T>(byte[] bytes, ref int index, Queue<Precision> precisions) where T : new()
        {
            var size = Serializer.Deserialize<uint>(bytes, ref index);
            var array = new T[size];
            for (var i = 0; i < (long)size; i++)
                array[i] = Serializer.Deserialize<T>(bytes, ref index, new Queue<Serializer.Precision>(precisions));
            return array;
        }

        #endregion
        /// <summary>
        /// Lets a type write and read itself. Deserialize must move index past exactly the bytes
        /// Serialize wrote and draw precisions in the same order.
        /// </summary>
        public interface ISerializable
        {
            public byte[] Serialize(Queue<Precision> precision);
            public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version);
        };
    }
}
