/*
 * Holds one field of a device table as read from the description file, and decodes its raw bytes
 * on demand. The parser sets the description properties. DataTable then calls Copy, followed by
 * Fill with this field's slice of a response. Value turns those bytes into text or a number each
 * time it is read.
 */
using System;
using System.Collections.Generic;

using alf = Zalretec.Formulator.Logic;

namespace ObleRix.API.HAL
{
    public class DataRec
    {
        // general
        public string Name { get; internal set; }
        public DataType RecType { get; internal set; }
        /// <summary>
        /// The default of 1 leaves the formula result unscaled.
        /// </summary>
        public float Factor { get; internal set; } = 1;
        public byte Size { get; internal set; }
        public string Formula { get; internal set; }
        public string Unit { get; internal set; }
        public int? Digits { get; set; }
        public bool Show { get; internal set; } = true;
        /// <summary>
        /// Defaults to all four levels, which are kept when the file gives no UserLevel.
        /// </summary>
        public UserLevel UserLevel { get; internal set; } = UserLevel.Standard | UserLevel.Maintainer | UserLevel.Expert | UserLevel.Admin;
        public Dictionary<int, string> List { get; internal set; }

        public byte[] RawValue { get; private set; }
        /// <summary>
        /// Multi-byte numbers are little-endian. SI_16 [0xFE, 0xFF] gives -2, and SI_32 [0xFE,
        /// 0xFF, 0xFF, 0xFF] also gives -2 through int wrap-around. The remaining types are read
        /// unsigned, so UI_16 [0x34, 0x12] gives 4660.
        /// </summary>
        public object Value
        {
            get
            {
                if (RecType == DataType.STR_X)
                {
                    // Each byte becomes the char with that code; no text encoding is applied.
                    string retVal = string.Empty;
                    for (int i = 0; i < RawValue.Length; i++)
                    {
                        retVal += ((char)RawValue[i]).ToString();
                    }

                    return retVal;
                }
                else if (RecType == DataType.ENU)
                {
                    // Only the first byte is used; a value with no label, such as 5, reads as "5
                    // <UNKNOWN>".
                    if (!List.ContainsKey(RawValue[0]))
                    {
                        return RawValue[0].ToString() + " <UNKNOWN>";
                    }

                    return List[RawValue[0]];
                }
                else if (RecType == DataType.BF_8)
                {
                    // Bit i is named by List[i], so List needs the keys 0 to Count-1. With {0: A,
                    // 1: B} and a raw byte of 0x02, this gives "A=0 | B=1".
                    string retVal = List[0] + "=" + (((RawValue[0] & (int)1) > 0) ? "1" : "0");
                    for (int i = 1; i < List.Count; i++)
                    {
                        retVal += " | " + List[i] + "=" + ((RawValue[0] & (1 << i)) > 0 ? "1" : "0");
                    }

                    return retVal;
                }
                else
                {
                    long tmp = 0;

                    if (RecType == DataType.SI_8)
                    {
                        tmp = (sbyte)RawValue[0];
                    }
                    else if (RecType == DataType.SI_16)
                    {
                        tmp = (short)(RawValue[0] + ((RawValue[1]) << 8));
                    }
                    else if (RecType == DataType.SI_32)
                    {
                        tmp = (RawValue[0] + ((RawValue[1]) << 8) + ((RawValue[2]) << 16) + ((RawValue[3]) << 24));
                    }
                    else
                    {
                        for (int i = RawValue.Length - 1; i >= 0; i--)
                        {
                            tmp = (tmp << 8) + RawValue[i];
                        }
                    }

                    // The formula is applied to the integer first, then Factor scales the result
                    // and Digits rounds it when set.
                    var pre = alf.Formulator.ApplyFormula(tmp, Formula);
                    pre *= Factor;

                    return Digits != null ? Math.Round(pre, Digits.Value) : (object)pre;
                }
            }
        }

        internal DataRec() { }

        internal DataRec(byte[] rawValue) { RawValue = rawValue; }

        internal void Fill(byte[] array)
        {
            RawValue = array;
        }

        /// <summary>
        /// Shallow copy: RawValue and List are shared with the original until Fill gives the copy
        /// its own array.
        /// </summary>
        internal DataRec Copy()
        {
            return (DataRec)MemberwiseClone();
        }
    }
}
