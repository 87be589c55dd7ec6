using System.Linq;

namespace ObleRix.API.HAL
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Writes the low length bytes as "#XX" pairs. On little-endian machines 0x1234 with length
        /// 2 gives "#34#12". With bigEndian the same low bytes come high first: length 2 gives
        /// "#12#34". Lengths above 4 throw.
        /// </summary>
        public static string ToHelpProtocol(this int value, int length, bool bigEndian = false)
        {
            var tmpBytes = System.BitConverter.GetBytes(value).ToList();
            string retVal = string.Empty;
            if (bigEndian)
            {
                tmpBytes.Reverse(0, length);
            }

            for (int i = 0; i < length; i++)
            {
                retVal += "#" + tmpBytes[i].ToString("X2");
            }

            return retVal;
        }

        /// <summary>
        /// Each char is truncated to one byte, so characters above 0xFF lose their high bits. For
        /// example, "A" gives "#41".
        /// </summary>
        public static string ToHelpProtocol(this string value)
        {
            string retVal = string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                retVal += "#" + ((byte)value[i]).ToString("X2");
            }

            return retVal;
        }
    }
}
