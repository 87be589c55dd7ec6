/*
 * Talks to a device over a serial port by request and reply. A command is given either as raw
 * bytes or as a text template, and it is written to the port. The reply is read as a fixed number
 * of bytes: a three-byte echo of the command, the data bytes, and an optional checksum byte.
 * ConvertProtocol turns templates into bytes and hands each '#' expression to
 * InterpretHashExpression and its #X helpers, which advance a shared index past the text they
 * consume. Send opens the port on demand, while Open, Close and Dispose manage it explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace ObleRix.API.LLL
{
    public class Connection : IDisposable
    {
        private SerialPort _Port;
        public string PortName => _Port.PortName;
        /// <summary>
        /// Applies to each single byte read in Send: if any one byte does not arrive within this
        /// time, a TimeoutException is thrown.
        /// </summary>
        public int ReadTimeoutMs {
            get => _Port.ReadTimeout;
            set => _Port.ReadTimeout = value;
        }

        #region Constructors

        /// <summary>
        /// COMMAND_LENGTH is the number of echo bytes at the start of every reply; the baud rate
        /// and timeout are the constructor's defaults.
        /// </summary>
        const int BAUDRATE = 38400;
        const int DEFAULT_SERIAL_TIMEOUT_MS = 300;
        const int COMMAND_LENGTH = 3;

        const string IDENTIFY_STRING = "ID#0D";
        const int IDENTIFY_RESP_LENGTH = 8;

        /// <summary>
        /// Only creates the port; it is opened by Open or by the first Send.
        /// </summary>
        public Connection(string port, int baudrate = BAUDRATE)
        {
            _Port = new SerialPort(port, baudrate) {ReadTimeout = DEFAULT_SERIAL_TIMEOUT_MS };
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Closes the port before disposing it; Close does nothing if the port is already closed.
        /// </summary>
        public void Dispose()
        {
            Close();
            _Port.Dispose();
        }

        #endregion

        #region Conversion Functions

        /// <summary>
        /// Passes when all bytes, the trailing checksum included, add up to a multiple of 256; for
        /// example, 0x10, 0x20 and 0xD0 sum to 0x100. Fewer than two bytes always fail.
        /// </summary>
        private static bool CheckChecksum(byte[] array)
        {
            if (array.Length < 2)
                return false;

            return (byte)(array.Sum(x => x) & 0xFF) == 0;
        }

        /// <summary>
        /// Returns the two's complement of the byte sum, so appending it makes the total a multiple
        /// of 256: 0x10 + 0x20 = 0x30 gives 0xD0.
        /// </summary>
        private static byte CalculateChecksum(byte[] array)
        {
            int sum = 0;
            for (int i = 0; i < array.Length; i++)
                sum += array[i];

            return (byte)(~sum + 1);
        }

        /// <summary>
        /// Combines two hex digits of either case into one byte, with the first digit as the high
        /// nibble: 'A','f' gives (10 &lt;&lt; 4) + 15 = 0xAF. Any other character throws
        /// FormatException.
        /// </summary>
        private static byte HexCharToByte(char first, char second)
        {
            byte result;
            
            if ('0' <= first && first <= '9')
                result = (byte)((first - '0') << 4);
            else if ('A' <= first && first <= 'F')
                result = (byte)(((first - 'A') + 10) << 4);
            else if ('a' <= first && first <= 'f')
                result = (byte)(((first - 'a') + 10) << 4);
            else
                throw new FormatException("Invalid command");

            if ('0' <= second && second <= '9')
                result += (byte)(second - '0');
            else if ('A' <= second && second <= 'F')
                result += (byte)((second - 'A') + 10);
            else if ('a' <= second && second <= 'f')
                result += (byte)((second - 'a') + 10);
            else
                throw new FormatException("Invalid command");

            return result;
        }

        /// <summary>
        /// Parses "#XB&lt;n&gt;[value]" or "#XL&lt;n&gt;[value]" starting at indexer, where value
        /// is decimal or 0x-prefixed hex. On return, indexer points at the closing ']', which the
        /// caller's loop then steps over.
        /// </summary>
        private static byte[] ConvertHashValueTag(string protocol, ref int indexer)
        {
            protocol = protocol.Substring(indexer);

            if (!protocol.Contains('[') || !protocol.Contains(']'))
                throw new FormatException("Invalid command");

            // The digit after "#XB" or "#XL" is the byte count and must be 1 to 8, e.g.
            // "#XB2[0x1234]".
            if (!int.TryParse(protocol.Substring(3, 1), out int numOfBytes) || numOfBytes < 1 || 8 < numOfBytes)
                throw new FormatException("Invalid command");

            protocol = protocol.Split(']').First();
            indexer += protocol.Length;

            bool msb = protocol[2] == 'B';
            protocol = protocol.Split('[').Last();

            long value;
            if (protocol.Contains("0x"))
            {
                protocol = protocol.Substring(2);
                value = long.Parse(protocol, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                value = long.Parse(protocol);
            }

            byte[] array = BitConverter.GetBytes(value);

            // On a little-endian host, "#XB2[0x1234]" gives 34 12 00 00 00 00 00 00, which
            // reversed is 00 … 12 34; skipping 6 leaves 12 34, and 'L' returns them reversed as 34
            // 12. Higher bytes that do not fit in n are dropped.
            array = array.Reverse().Skip(8 - numOfBytes).ToArray();
            if (msb)
                return array;
            else
                return array.Reverse().ToArray();
        }

        /// <summary>
        /// Takes up to n characters (the single digit after "#XS") from the bracketed text and
        /// casts each to a byte. "#XS3[abcd]" yields a, b, c, and shorter text yields only the
        /// characters present. indexer ends on ']' as for value tags.
        /// </summary>
        private static byte[] ConvertHashStringTag(string protocol, ref int indexer)
        {
            protocol = protocol.Substring(indexer);

            if (!protocol.Contains('[') || !protocol.Contains(']'))
                throw new FormatException("Invalid command");

            if (!int.TryParse(protocol.Substring(3, 1), out int numOfChars))
                throw new FormatException("Invalid command");

            protocol = protocol.Split(']').First();
            indexer += protocol.Length;

            protocol = protocol.Split('[').Last();

            var result = new List<byte>();
            for (int i = 0; i < Math.Min(numOfChars, protocol.Length); i++)
                result.Add((byte)protocol[i]);

            return result.ToArray();
        }

        /// <summary>
        /// Reads the bracketed text as one decimal byte from 0 to 255; anything else, hex included,
        /// throws. Text between "#XE" and '[' is not read.
        /// </summary>
        private static byte[] ConvertHashEnumTag(string protocol, ref int indexer)
        {
            protocol = protocol.Substring(indexer);

            if (!protocol.Contains('[') || !protocol.Contains(']'))
                throw new FormatException("Invalid command");

            protocol = protocol.Split(']').First();
            indexer += protocol.Length;
            protocol = protocol.Split('[').Last();

            if (!byte.TryParse(protocol, out byte res))
                throw new FormatException("Invalid enum hash expression!");

            return new byte[] { res };
        }

        /// <summary>
        /// Picks the converter from the third character of the "#X?" expression; indexer still
        /// points at '#' here.
        /// </summary>
        private static byte[] InterpretHashXExpression(string protocol, ref int indexer)
        {
            char tag = protocol[indexer + 2];
            switch (tag)
            {
                case 'B': // Value MSB # 1-8 []
                case 'L': // Value LSB # 1-8 []
                    return ConvertHashValueTag(protocol, ref indexer);
                case 'S': // String # 1-X []
                    return ConvertHashStringTag(protocol, ref indexer);
                case 'E': // Enum # 1 []
                    return ConvertHashEnumTag(protocol, ref indexer);
                default:
                    throw new FormatException("Invalid hash expression \"#X" + tag + "\"!");
            }
        }

        /// <summary>
        /// Handles one '#' expression at indexer. "#C" yields a checksum over the bytes collected
        /// so far, "#X..." is delegated, and any other pair is read as two hex digits: "#0D" gives
        /// 0x0D and leaves indexer on the last digit.
        /// </summary>
        private static byte[] InterpretHashExpression(string protocol, ref int indexer, List<byte> byteList)
        {
            if (protocol[indexer] != '#')
                throw new FormatException("Invalid command");

            switch (protocol[indexer + 1])
            {
                case 'C': // Checksum
                    indexer += 2;
                    return new byte[] { CalculateChecksum(byteList.ToArray()) };
                case 'X': // Interpret data
                    return InterpretHashXExpression(protocol, ref indexer);
                default: // Hexadecimal value
                    indexer += 2;
                    return new byte[] { HexCharToByte(protocol[indexer - 1], protocol[indexer]) };

            }
        }

        /// <summary>
        /// Converts a template character by character: plain characters become their character code
        /// and '#' expressions are expanded, so "ID#0D" gives 0x49 0x44 0x0D.
        /// </summary>
        private static byte[] ConvertProtocol(string protocol)
        {
            if (protocol.Length < 2)
                throw new FormatException("Invalid command!");

            var byteList = new List<byte>();

            string info = string.Empty;

            for (int i = 0; i < protocol.Length; i++)
            {
                if (protocol[i] == '#')
                {
                    // The index is passed by ref so the loop resumes after the expression's last
                    // character.
                    var valArr = InterpretHashExpression(protocol, ref i, byteList);
                    byteList.AddRange(valArr);
                    foreach (byte val in valArr)
                        info += (string.IsNullOrEmpty(info) ? "0x" : " 0x") + val.ToString("X2");
                }
                else
                {
                    byteList.Add((byte)protocol[i]);
                    info += (string.IsNullOrEmpty(info) ? "0x" : " 0x") + byteList.Last().ToString("X2");
                }
            }

            // A result of exactly two bytes gets byte 13 appended, so "ID" becomes three bytes. A
            // template that already yields three bytes, such as "ID#0D", is left as is.
            if (byteList.Count == 2)
            {
                byteList.Add((byte)13);
                info += " 0x" + byteList.Last().ToString("X2");
            }
            return byteList.ToArray();
        }

        #endregion

        /// <summary>
        /// Opening or closing twice is harmless because of the IsOpen checks.
        /// </summary>
        public void Open()
        {
            if (!_Port.IsOpen)
                _Port.Open();
        }

        public void Close()
        {
            if (_Port.IsOpen)
                _Port.Close();
        }

        /// <summary>
        /// respBytes is the number of data bytes returned. The reply read from the port is three
        /// echo bytes longer, plus one more if checkChecksum is set.
        /// </summary>
        public byte[] Send(byte[] command, int respBytes, bool checkChecksum)
        {
            if (!_Port.IsOpen)
            {
                try
                {
                    _Port.Open();
                }
                catch (UnauthorizedAccessException)
                {
                    throw;
                }
            }

            // Clearing both buffers first keeps bytes left over from an earlier exchange from
            // being read as part of this reply.
            _Port.DiscardInBuffer();
            _Port.DiscardOutBuffer();            

            _Port.Write(command, 0, command.Length);


            // For Identify, 8 + 3 + 1 = 12 bytes are read.
            byte[] buffer = new byte[respBytes + COMMAND_LENGTH + (checkChecksum ? 1 : 0)];
            byte[] rawResp = new byte[respBytes];
            
            try
            {
                string info = string.Empty;
                for (int i = 0; i < buffer.Length; i++)
                {
                    // ReadByte waits up to ReadTimeout for each byte and throws TimeoutException
                    // when none arrives.
                    buffer[i] = (byte)_Port.ReadByte();
                    info += " 0x" + buffer[i].ToString("X2");
                }

                if (checkChecksum)
                {
                    // The checksum covers the whole reply, echo bytes included.
                    if (!CheckChecksum(buffer))
                        throw new FormatException("Checksum invalid!");
                }
            }
            catch (TimeoutException)
            {
                // Buffers are cleared again before rethrowing so late or bad bytes are not mixed
                // into the next reply.
                _Port.DiscardInBuffer();
                _Port.DiscardOutBuffer();
                throw;
            }
            catch(FormatException)
            {
                _Port.DiscardInBuffer();
                _Port.DiscardOutBuffer();
                throw;
            }
            
            for(int i = 0; i < Math.Max(rawResp.Length, COMMAND_LENGTH); i++)
            {
                // The first three reply bytes must echo the command that was sent, also when fewer
                // data bytes are expected.
                if(i < 3 && buffer[i] != command[i])
                    throw new FormatException("Echo invalid!");
                // Data bytes start after the three echo bytes.
                if(i < rawResp.Length)
                    rawResp[i] = buffer[i + 3];
            }
            
            return rawResp;
        }

        /// <summary>
        /// Works like the byte overload after ConvertProtocol, so template errors throw
        /// FormatException before anything is written.
        /// </summary>
        public byte[] Send(string command, int respBytes, bool checkChecksum)
        {
            return Send(ConvertProtocol(command), respBytes, checkChecksum);
        }

        /// <summary>
        /// Sends "ID#0D" and returns the 8 data bytes of the reply, after the checksum has been
        /// verified.
        /// </summary>
        public byte[] Identify()
        {
            return Send(IDENTIFY_STRING, IDENTIFY_RESP_LENGTH, true);
        }

    }
}
