// Stand-in for a drive on a serial line: speaks the drive's side of the protocol on standard
// input and output, which socat joins to a pseudo-terminal. It is not the drive's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs.Drive
{
    public static class Program
    {
        private static readonly byte[] _Memory = new byte[0x10000];

        /// <summary>
        /// Arguments: firmware article (6 digits), firmware version (1.2.3), device article and
        /// index (262222.007), application state code.
        /// </summary>
        public static int Main(string[] args)
        {
            string firmwareArticle = args[0];
            Version firmwareVersion = Version.Parse(args[1]);
            uint deviceArticle = uint.Parse(args[2].Replace(".", string.Empty));
            byte appState = (byte)ParseNumber(args[3]);

            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();

            while (true)
            {
                byte[] head = Read(input, 3);
                if (head == null)
                {
                    return 0;
                }

                List<byte> data = new List<byte>();
                string command = ((char)head[0]).ToString() + (char)head[1];
                switch (command)
                {
                    case "ID":
                        data.AddRange(firmwareArticle.Select(c => (byte)c));
                        data.Add((byte)(firmwareVersion.Major << 4 | firmwareVersion.Minor));
                        data.Add((byte)firmwareVersion.Build);
                        break;
                    case "RI":
                        data.AddRange(BitConverter.GetBytes(deviceArticle));
                        break;
                    case "R1":
                        data.Add(appState);
                        break;
                    case "Ds":
                    {
                        byte[] body = Read(input, 19);
                        if (body == null)
                        {
                            return 0;
                        }
                        Array.Copy(body, 2, _Memory, body[0] | body[1] << 8, 16);
                        data.Add(0x06);
                        break;
                    }
                    case "DS":
                    {
                        byte[] body = Read(input, 3);
                        if (body == null)
                        {
                            return 0;
                        }
                        data.Add(0x00);
                        data.AddRange(_Memory.Skip(body[0] | body[1] << 8).Take(16));
                        data.Add(0x0D);
                        break;
                    }
                    case "RU":
                        if (Read(input, 3) == null)
                        {
                            return 0;
                        }
                        data.Add(0x00);
                        data.AddRange(_Memory.Skip(0x0010).Take(2));
                        data.Add(0x00);
                        data.AddRange(_Memory.Skip(0x0014).Take(16));
                        break;
                    case "RS":
                    {
                        byte[] body = Read(input, 2);
                        if (body == null)
                        {
                            return 0;
                        }
                        appState = body[0];
                        data.Add(0x06);
                        break;
                    }
                    default:
                        // An unknown command gets no reply, as on a real line.
                        continue;
                }

                // Echo of the command's first three bytes, the data and a checksum that makes the
                // whole reply sum to zero modulo 256.
                List<byte> reply = new List<byte>(head);
                reply.AddRange(data);
                reply.Add((byte)(-reply.Sum(b => b)));
                output.Write(reply.ToArray(), 0, reply.Count);
                output.Flush();
            }
        }

        private static int ParseNumber(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt32(text, 16) : int.Parse(text);
        }

        /// <summary>
        /// Reads exactly count bytes; null at the end of the input.
        /// </summary>
        private static byte[] Read(Stream input, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = input.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }

            return buffer;
        }
    }
}
