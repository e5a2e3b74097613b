/*
 * Generic helpers for jagged-array allocation, row extraction, deep copying, byte summing and
 * float/double conversion. Copy, F2D and D2F write into arrays the caller must already have sized.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace ZenvoNex
{
    class myFunc
    {
        public static void Create<T>(out T[][] source, int row, int col)
        {
            // Each row is a fresh col-element array of default(T), so Create(out a, 23, 3) gives
            // 23 rows of three zeros for double.
            source = new T[row][];
            for (int i = 0; i < row; i++)
            {
                source[i] = new T[col];
            }
        }
        // 从二维数组某行取数，无法直接a[10][]=b[2][]，只能对每个对象赋值
        public static T[] Get<T>(T[,] source, int col, int inRow)
        {
            // A col larger than the second dimension throws when the loop reaches the missing
            // index.
            T[] m = new T[col];
            for (int j = 0; j < col; j++)
            {
                m[j] = source[inRow, j];
            }

            return m;
        }

        // 对象深度拷贝
        public static T Clone<T>(T source)
        {
            // The check uses the static type T, so it runs before the null test and throws even
            // for a null source.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }
            if (source == null)
            {
                return default(T);
            }
            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using (stream)
            {
                formatter.Serialize(stream, source);
                // The stream must be rewound to 0 before Deserialize reads it back; the using
                // block disposes it after the result is produced.
                stream.Seek(0, SeekOrigin.Begin);

                return (T)formatter.Deserialize(stream);
            }
        }

        //数组拷贝
        public static void Copy(ref byte[] value_out, byte[] value_in, int length)
        {
            // Both arrays must hold at least length elements.
            for (int i = 0; i < length; ++i)
            {
                value_out[i] = value_in[i];
            }
        }

        // 计算数组第offset项到第(offset+length)项
        public static byte Add(byte[] bytes, int length, int offset)
        {
            byte add = 0;
            for (int i = 0; i < length; ++i)
            {
                // Bytes offset through offset + length - 1 are summed in byte arithmetic, so the
                // result wraps modulo 256: 200 + 100 gives 44. A length of 0 gives 0.
                add += bytes[i + offset];
            }

            return add;
        }

        public static void F2D(ref double[][] value_out, float[][] value_in)
        {
            // The shape follows the input, so value_out needs at least as many rows, each at least
            // as long as the matching input row.
            int m = value_in.Length;
            int n = 0;
            for (int i = 0; i < m; ++i)
            {
                n = value_in[i].Length;
                for (int j = 0; j < n; ++j)
                {
                    value_out[i][j] = value_in[i][j];
                }
            }
        }

        public static void D2F(ref float[][] value_out, double[][] value_in)
        {
            int m = value_in.Length;
            int n = 0;
            for (int i = 0; i < m; ++i)
            {
                n = value_in[i].Length;
                for (int j = 0; j < n; ++j)
                {
                    // Narrowing rounds each value, and doubles beyond float range become infinity.
                    value_out[i][j] = (float)value_in[i][j];
                }
            }
        }

        public static void F2D(ref double[] value_out, float[] value_in)
        {
            int m = value_in.Length;
            for (int i = 0; i < m; ++i)
            {
                value_out[i] = value_in[i];
            }

        }

        public static void D2F(ref float[] value_out, double[] value_in)
        {

            int m = value_in.Length;
            for (int i = 0; i < m; ++i)
            {
                value_out[i] = (float)value_in[i];
            }
        }
    }
}
