/*
 * Converts primitive values to and from byte arrays in little-endian order on any host, using
 * System.BitConverter underneath. Writers take BitConverter's host-order bytes and reverse them in
 * place on a big-endian host. Readers copy the needed bytes in reverse into a new small array,
 * then read that copy from index 0, so the caller's array is never changed. The bool and
 * hex-string members pass straight through, because one byte or a textual dump in array order has
 * no byte order to fix.
 */
using System.Text;

namespace Devart.Common
{
    internal static class EndianConverter
    {
        /// <summary>
        /// Reverses the whole array in place by swapping pairs from the ends toward the middle. For
        /// 4 bytes it swaps 0 with 3 and 1 with 2; with an odd length the middle byte stays where
        /// it is.
        /// </summary>
        private static void Invert(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length / 2; i++)
            {
                byte b = bytes[i];
                bytes[i] = bytes[bytes.Length - i - 1];
                bytes[bytes.Length - i - 1] = b;
            }
        }

        /// <summary>
        /// Copies length bytes starting at startIndex into arr in reverse order and returns arr.
        /// For startIndex 2 and length 4, arr receives bytes[5], bytes[4], bytes[3], bytes[2]. arr
        /// must hold at least length bytes and bytes must reach index startIndex + length - 1,
        /// otherwise indexing throws.
        /// </summary>
        private static byte[] Invert(byte[] bytes, ref byte[] arr, int startIndex, int length)
        {
            // j starts on the last byte of the slice and walks backwards while i fills arr
            // forwards.
            int j = startIndex + length - 1;
            for (int i = 0; i < length; i++)
                arr[i] = bytes[j--];
            return arr;
        }

        /// <summary>
        /// A bool is a single byte, so there is no order to correct.
        /// </summary>
        public static byte[] GetBytes(bool value)
        {
            return System.BitConverter.GetBytes(value);
        }
        public static byte[] GetBytes(char value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            // Only a big-endian host needs the swap, because on a little-endian host BitConverter
            // already puts the least significant byte first.
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.Double value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.Int16 value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        /// <summary>
        /// Same reverse-on-big-endian rule as the other numeric writers, so Int32 1 always comes
        /// out as 01 00 00 00.
        /// </summary>
        public static byte[] GetBytes(System.Int32 value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.Int64 value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.Single value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.UInt16 value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.UInt32 value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }
        public static byte[] GetBytes(System.UInt64 value)
        {
            byte[] retValue = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                Invert(retValue);
            return retValue;
        }

        /// <summary>
        /// Reads one byte, so no swap applies; BitConverter treats any nonzero byte as true.
        /// </summary>
        public static bool ToBoolean(byte[] value, int startIndex)
        {
            return System.BitConverter.ToBoolean(value, startIndex);
        }
        public static char ToChar(byte[] value, int startIndex)
        {
            // On a big-endian host the 2 bytes at startIndex are reversed into a fresh array,
            // which becomes the array BitConverter reads.
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[2];
                value = Invert(value, ref arr, startIndex, 2);
                // Reset because value now refers to the 2-byte copy; keeping the old startIndex
                // would index past its end.
                startIndex = 0;
            }
            return System.BitConverter.ToChar(value, startIndex);
        }
        public static double ToDouble(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[8];
                value = Invert(value, ref arr, startIndex, 8);
                startIndex = 0;
            }
            return System.BitConverter.ToDouble(value, startIndex);
        }
        public static short ToInt16(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[2];
                value = Invert(value, ref arr, startIndex, 2);
                startIndex = 0;
            }
            return System.BitConverter.ToInt16(value, startIndex);
        }
        public static int ToInt32(byte[] value, int startIndex)
        {
            // For bytes 2A 00 00 00 at startIndex the result is 42 on either host, because a
            // big-endian host reads the reversed copy 00 00 00 2A.
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[4];
                value = Invert(value, ref arr, startIndex, 4);
                startIndex = 0;
            }
            return System.BitConverter.ToInt32(value, startIndex);
        }
        public static long ToInt64(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[8];
                value = Invert(value, ref arr, startIndex, 8);
                startIndex = 0;
            }
            return System.BitConverter.ToInt64(value, startIndex);
        }
        public static float ToSingle(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[4];
                value = Invert(value, ref arr, startIndex, 4);
                startIndex = 0;
            }
            return System.BitConverter.ToSingle(value, startIndex);
        }
        /// <summary>
        /// Produces BitConverter's upper-case, dash-separated form in array order: {0x0A, 0xFF}
        /// gives "0A-FF".
        /// </summary>
        public static string ToHexString(byte[] value)
        {
            return System.BitConverter.ToString(value);
        }
        public static string ToHexString(byte[] value, int startIndex)
        {
            return System.BitConverter.ToString(value, startIndex);
        }
        /// <summary>
        /// BitConverter checks startIndex and length against the array and throws when they fall
        /// outside it.
        /// </summary>
        public static string ToHexString(byte[] value, int startIndex, int length)
        {
            return System.BitConverter.ToString(value, startIndex, length);
        }
        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[2];
                value = Invert(value, ref arr, startIndex, 2);
                startIndex = 0;
            }
            return System.BitConverter.ToUInt16(value, startIndex);
        }
        public static uint ToUInt32(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[4];
                value = Invert(value, ref arr, startIndex, 4);
                startIndex = 0;
            }
            return System.BitConverter.ToUInt32(value, startIndex);
        }
        /// <summary>
        /// Reads 8 bytes, reversed on a big-endian host in the same way as ToInt64.
        /// </summary>
        public static ulong ToUInt64(byte[] value, int startIndex)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                byte[] arr = new byte[8];
                value = Invert(value, ref arr, startIndex, 8);
                startIndex = 0;
            }
            return System.BitConverter.ToUInt64(value, startIndex);
        }
    }
}
