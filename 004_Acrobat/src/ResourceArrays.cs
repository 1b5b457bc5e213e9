/*
 * Serves numeric constants from an embedded resource that is read once, on first use, into int,
 * long, float and double arrays. GetResourceName produces the resource name, and the stream passes
 * through u.ed. ReadArrays then fills each array in turn from a count followed by its elements,
 * with XOR masks on the counts and integer values. GetInt32 and its siblings index those arrays
 * directly. DeserializeArray separately reads one typed array from a supplied byte buffer.
 */
using System;
using System.IO;
using System.Reflection;

internal class ResourceArrays
{
    /// <summary>
    /// An index past the end throws IndexOutOfRangeException. If the resource held no ints, the
    /// array stays null and this throws NullReferenceException.
    /// </summary>
    public static int GetInt32(int index)
        => ArrayData.Instance.ints[index];

    public static long GetInt64(int index)
        => ArrayData.Instance.longs[index];

    public static float GetSingle(int index)
        => ArrayData.Instance.floats[index];

    public static double GetDouble(int index)
        => ArrayData.Instance.doubles[index];

    public static Array DeserializeArray(byte[] data)
    {
        // The wrapped stream is disposed in finally even when ReadArray throws on an unknown kind
        // or an unresolvable type name.
        Stream stream = u.ed(new MemoryStream(data));
        try
        {
            return ArrayData.ReadArray(stream);
        }
        finally
        {
            if (stream != null) stream.Dispose();
        }
    }

    public static string GetResourceName()
    {
        // Each character is XORed with 92, walking from the last index to the first, to produce
        // the resource name.
        var chars = "\u000C\t)5".ToCharArray();
        var i = chars.Length;
        while (--i >= 0)
            chars[i] = (char)(chars[i] ^ 92);

        return new string(chars);
    }

    private sealed class ArrayData
    {
        private static readonly ResourceNameProvider nameProvider;
        public static readonly ArrayData Instance;
        internal int[] ints;
        internal long[] longs;
        internal float[] floats;
        internal double[] doubles;

        /// <summary>
        /// The runtime runs this once, so the resource is read a single time. nameProvider must be
        /// assigned before Instance, because the private constructor calls it.
        /// </summary>
        static ArrayData()
        {
            nameProvider = GetResourceName;
            Instance = new ArrayData();
        }

        private ArrayData()
        {
            Stream stream = u.ed(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameProvider()));
            ReadArrays(stream);
        }

        private void ReadArrays(Stream stream)
        {
            var reader = new BinaryReader(stream);

            // Each section is a masked Int32 count followed by that many values. For example, a
            // stored 1605238019 unmasks to 1. A count that unmasks to zero or less leaves the
            // array null and reads no values.
            int count = reader.ReadInt32() ^ 1605238018;
            if (count > 0)
            {
                ints = new int[count];
                // The array fills from the last index down, so the first value in the stream lands
                // at the highest index. The same holds for the other three arrays.
                while (--count >= 0)
                    ints[count] = reader.ReadInt32() ^ 282838080;
            }

            count = reader.ReadInt32() ^ 398693479;
            if (count > 0)
            {
                longs = new long[count];
                while (--count >= 0)
                    longs[count] = reader.ReadInt64() ^ 1550479525L;
            }

            count = reader.ReadInt32() ^ 1194422045;
            if (count > 0)
            {
                // Floats and doubles are stored without any mask.
                floats = new float[count];
                while (--count >= 0)
                    floats[count] = reader.ReadSingle();
            }

            count = reader.ReadInt32() ^ 591780539;
            if (count > 0)
            {
                doubles = new double[count];
                while (--count >= 0)
                    doubles[count] = reader.ReadDouble();
            }
        }

        /// <summary>
        /// The format is a masked Int32 count, a length-prefixed type name, then a kind byte that
        /// chooses how the elements are read.
        /// </summary>
        internal static Array ReadArray(Stream stream)
        {
            var reader = new BinaryReader(stream);
            int count = reader.ReadInt32() ^ 26152628;
            string typeName = reader.ReadString();
            byte kind = reader.ReadByte();
            // Kinds 1 and 2 read bytes and chars in bulk and ignore the type name.
            if (kind == 1)
            {
                var bytes = new byte[count];
                reader.Read(bytes, 0, count);
                return bytes;
            }

            if (kind == 2)
                return reader.ReadChars(count);

            // Every other kind builds an array of the named type. The name must resolve, or
            // Type.GetType throws, and the array is then filled one element at a time.
            var array = Array.CreateInstance(Type.GetType(typeName, true), count);
            FillArray(kind, array, count, reader);
            return array;
        }

        /// <summary>
        /// The kind picks the BinaryReader method, and the boxed value must fit the array's element
        /// type or SetValue throws. Kinds outside 3 to 13 throw InvalidOperationException on the
        /// first element, but a zero length never reaches the switch.
        /// </summary>
        private static void FillArray(byte kind, Array array, int length, BinaryReader reader)
        {
            for (int index = 0; index < length; index++)
            {
                object value;
                switch (kind)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    private delegate string ResourceNameProvider();
}
