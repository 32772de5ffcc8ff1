/*
 * Packs values into a byte array, driven by a format string. Each character of fmt does one of
 * three things: it sets the byte order, adds a digit to a pending count, or appends the bytes of
 * the next item in args. Items are taken strictly left to right. The byte order is a running flag
 * that holds for every later specifier until it is changed. Bytes come from BitConverter, so the
 * default is the host's order and '>' reverses each field. WsnMakePkg builds its package headers
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WsnBuild
{
    abstract class PackLib
    {
        /// <summary>
        /// itemCount indexes the next argument to consume, so fmt must name no more items than args
        /// holds or args[itemCount] throws. For "&gt;HL" with 0x1234 and 2 on a little-endian host
        /// the result is 12 34 00 00 00 02.
        /// </summary>
        public static byte[] Pack(string fmt, params object[] args)
        {
            int loop = 0;
            int itemCount = 0;
            List<byte> result = new List<byte>();
            List<byte> tmp = new List<byte>();
            bool reverseBytes = false;
            int numRepeats = 0;

            for (loop = 0; loop < fmt.Length; loop++)
            {
                // tmp holds only the current specifier's bytes, so a reversal touches one field at
                // a time.
                tmp.Clear();
                char c = fmt[loop];

                // Parse fmt
                switch (c)
                {
                    // Byte Order
                    case '>':
                        reverseBytes = true;
                        break;
                    case '<':
                        reverseBytes = false;
                        break;

                    // Characters
                    case 'x':
                        // Pad byte: writes one zero and consumes no argument.
                        tmp.Add(0);
                        break;
                    case 'c':
                        // Keeps the first byte BitConverter gives for the UTF-16 char, which is
                        // its low byte on a little-endian host.
                        tmp.Add(BitConverter.GetBytes(Convert.ToChar(args[itemCount]))[0]);
                        itemCount++;
                        break;
                    case 'b':
                        // The signed byte is widened to short and its first byte kept, so on a
                        // little-endian host -1 becomes 0xFF.
                        tmp.Add(BitConverter.GetBytes((short)Convert.ToSByte(args[itemCount]))[0]);
                        itemCount++;
                        break;
                    case 'B':
                        tmp.Add(Convert.ToByte(args[itemCount]));
                        itemCount++;
                        break;
                    case '?':
                        // BitConverter encodes a bool as one byte, 1 for true and 0 for false.
                        tmp.Add(BitConverter.GetBytes(Convert.ToBoolean(args[itemCount]))[0]);
                        itemCount++;
                        break;

                    // Integers
                    case 'h':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToInt16(args[itemCount])));
                        itemCount++;
                        break;
                    case 'H':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToUInt16(args[itemCount])));
                        itemCount++;
                        break;
                    case 'i':
                    case 'l':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToInt32(args[itemCount])));
                        itemCount++;
                        break;
                    case 'I':
                    case 'L':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToUInt32(args[itemCount])));
                        itemCount++;
                        break;
                    case 'q':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToInt64(args[itemCount])));
                        itemCount++;
                        break;
                    case 'Q':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToUInt64(args[itemCount])));
                        itemCount++;
                        break;

                    // Floats
                    case 'f':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToSingle(args[itemCount])));
                        itemCount++;
                        break;
                    case 'd':
                        tmp.AddRange(BitConverter.GetBytes(Convert.ToDouble(args[itemCount])));
                        itemCount++;
                        break;

                    // Strings
                    case 's':
                        // Strings always come in char[] format
                        tmp = new List<byte>();
                        // Each character adds the first byte of its UTF-16 code unit, so "abc"
                        // becomes 61 62 63, and no terminator is added.
                        for (int i = 0; i < ((string)args[itemCount]).Length; i++)
                        {
                            tmp.Add(BitConverter.GetBytes(((string)args[itemCount])[i])[0]);
                        }

                        // Maintain length of string by deleting excess data
                        if (numRepeats > 0)
                        {
                            // With a count, the field is cut or zero-padded to exactly that many
                            // bytes: "257s" with "abc" gives 61 62 63 then 254 zeros. The count is
                            // then reset.
                            tmp = tmp.GetRange(0, Math.Min(numRepeats, tmp.Count));
                            while (tmp.Count < numRepeats)
                                tmp.Add(0);
                            numRepeats = 0;
                        }
                        itemCount++;
                        break;

                    // Numbers preceding characters (Usually indicating repeting)
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        // Digits accumulate in decimal, so "257" builds 2, then 25, then 257. Only
                        // the 's' case reads and resets the count.
                        int newNumRepeats;
                        int.TryParse(fmt[loop].ToString(), out newNumRepeats);
                        numRepeats = (numRepeats * 10) + newNumRepeats;
                        break;
                    default:
                        // Any other character, spaces included, stops packing with
                        // ArgumentOutOfRangeException.
                        throw new System.ArgumentOutOfRangeException("fmt", fmt, "Unsupported format specifier used");
                }

                // String bytes keep their order under '>'. Reversal works field by field, so it
                // swaps bytes within each value and leaves the order of values alone.
                if (reverseBytes && fmt[loop] != 's' && fmt[loop] != 'p')
                    tmp.Reverse();

                result.AddRange(tmp);
            }

            return result.ToArray();
        }

        public static object[] Unpack(string fmt, byte[] s)
        {
            throw new ArgumentOutOfRangeException("fmt", fmt, "Unpack is not implemented.");
        } 
    }
}
