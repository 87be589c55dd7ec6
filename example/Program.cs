/*
 * Prints the library's version texts, allows description downloads, then connects either the one
 * drive on the port given as the first argument or every drive found, and prints each drive's
 * identity, state, sequence version, description and data tables. With three arguments it writes
 * the hex bytes at the given hex address before reading back from that address; otherwise it reads
 * at address 0. A failing drive is reported and the loop goes on, while an error outside the loop
 * returns exit code 1. MotorControl.Dispose runs on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObleRix.API.HAL;

namespace Zalretec.SequenceDownUploader.HW.API.Example
{
    /// <summary>
    /// A caller's part: connects the drive on a port, or all drives found, and reads them out.
    /// Arguments: [port [address hex-bytes]], e.g. COM1 0x0100 000102030405060708090A0B0C0D0E0F.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                Console.WriteLine("HAL version: " + MotorControl.HalVersion);
                Console.WriteLine(About.Info);
                Console.WriteLine(About.LLL_Info);

                // With false, missing description files can be fetched; the tests show that true
                // with no stored copies makes a search throw FileNotFoundException.
                MotorControl.SetPreventDownloadingBool(false);

                // A named port connects only that drive, so an unknown port throws from
                // SearchDevice into the outer catch and exits with 1.
                List<Connection> connections = args.Length > 0
                    ? new List<Connection> { MotorControl.SearchDevice(args[0]) }
                    : MotorControl.SearchDevices();

                foreach (Connection connection in connections)
                {
                    try
                    {
                        PrintConnection(connection, args);
                    }
                    catch (Exception ex)
                    {
                        // Catching per drive keeps one failing drive from hiding the others.
                        Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
            finally
            {
                // Runs on both the success and the error return, releasing the ports the
                // connections hold.
                MotorControl.Dispose();
            }

            return 0;
        }

        private static void PrintConnection(Connection connection, string[] args)
        {
            Console.Write(connection.ToString());
            Console.WriteLine($"Port: {connection.Port}");
            Console.WriteLine($"Firmware: {connection.Firmware.ArticleNumber} {connection.Firmware.Version}");
            Console.WriteLine($"Article: {connection.ArticleNumber}.{connection.ArticleIndex:000}");
            Console.WriteLine("State: " + MotorControl.PingDeviceWithAppStateReturn(connection));
            Console.WriteLine("Sequence version: " + MotorControl.GetSequenceVersion(connection));
            Console.WriteLine("Sequence description: " + MotorControl.GetSequenceDescription(connection));

            // Stays 0 when no write arguments are given, so the read below still has an address.
            ushort address = 0;
            if (args.Length > 2)
            {
                // Base 16 parsing accepts an optional 0x prefix; values above 0xFFFF throw
                // OverflowException, caught by the per-drive handler.
                address = Convert.ToUInt16(args[1], 16);
                // Odd length or non-hex characters throw FormatException; the tests show a block
                // that is not 16 bytes long makes WriteSequence return false.
                byte[] sequence = Convert.FromHexString(args[2]);
                Console.WriteLine($"Write at 0x{address:X4}: " + MotorControl.WriteSequence(connection, address, sequence));
            }
            Console.WriteLine($"Read at 0x{address:X4}: " + Convert.ToHexString(MotorControl.ReadSequence(connection, address)));

            // Tracking tables print before online tables.
            foreach (DataTableTemplate table in connection.TrackingDataList.Concat(connection.OnlineDataList))
            {
                Console.Write(table.Get().ToString());
            }
        }
    }
}
