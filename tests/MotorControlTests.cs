using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ObleRix.API.HAL;
using Zalretec.SequenceDownUploader.HW.API;

namespace ObleRix.Tests
{
    public class MotorControlTests
    {
        /// <summary>
        /// Holds 16 bytes, 0x30 to 0x3F, the size of the block the stub stores per write.
        /// </summary>
        private static readonly byte[] Block = Enumerable.Range(0x30, 16).Select(b => (byte)b).ToArray();

        [Fact]
        public void SearchDevicesFindsTheAnsweringDrivesIdentified()
        {
            MotorControl.SetPreventDownloadingBool(false);
            List<Connection> connections = MotorControl.SearchDevices();

            // Each drive reports a different firmware version, and ordering makes the check
            // independent of search order.
            Assert.Equal(new[] { "1.0.0", "1.1.0", "1.2.3" }, connections.Select(c => c.Firmware.Version.ToString()).OrderBy(v => v));
            Assert.All(connections, c =>
            {
                Assert.Equal(123456, c.Firmware.ArticleNumber);
                Assert.Equal(262222, c.ArticleNumber);
                Assert.Equal(7, c.ArticleIndex);
                Assert.Equal("Stand-in drive", c.ArticleDesignation);
            });

            // Passing false also returns ports whose device was not identified: the three drives
            // plus /dev/ttyUSB3. Disposing each connection afterwards releases its port handle.
            List<Connection> all = CommunicationManager.SearchDevices(false);
            Assert.Equal(4, all.Count);
            Assert.Equal("/dev/ttyUSB3", Assert.Single(all, c => !c.Identified).Port);
            all.ForEach(c => c.Dispose());
        }

        [Fact]
        public void SearchDeviceConnectsANamedPort()
        {
            Connection connection = Drives.Connect("COM1");

            Assert.Equal("COM1", connection.Port);
            Assert.True(connection.Identified);
            Assert.Equal(new Version(1, 2, 3), connection.Firmware.Version);
            Assert.Equal("Drive_1_1_0.hex", connection.Firmware.AvailableFWVersions[new Version(1, 1, 0)]);
            Assert.Equal(3, connection.Firmware.AvailableFWVersions.Count);
            Assert.Equal(BusDefinition.CANopen, connection.Bus);

            // No drive answers on COM4, and the lookup throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => MotorControl.SearchDevice("COM4"));
        }

        [Fact]
        public void DescriptionFilesAreDownloadedUnlessPrevented()
        {
            string store = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Zalretec\ObleRix\API\";
            // With both files deleted and downloading prevented, there is no copy to fall back on,
            // so SearchDevice throws FileNotFoundException.
            File.Delete(store + "DeviceList.xml");
            File.Delete(store + "StandInDrive.xml");

            MotorControl.SetPreventDownloadingBool(true);
            Assert.Throws<FileNotFoundException>(() => MotorControl.SearchDevice("COM1"));

            MotorControl.SetPreventDownloadingBool(false);
            Assert.True(MotorControl.SearchDevice("COM1").Identified);
            Assert.True(File.Exists(store + "DeviceList.xml"));
            Assert.True(File.Exists(store + "StandInDrive.xml"));

            // With downloading prevented again, the stored copies are used.
            MotorControl.SetPreventDownloadingBool(true);
            Assert.True(MotorControl.SearchDevice("COM1").Identified);
        }

        [Fact]
        public void WriteSequenceStoresTheBlockThatReadSequenceReturns()
        {
            Connection connection = Drives.Connect("COM1");

            Assert.True(MotorControl.WriteSequence(connection, 0x0300, Block));
            Assert.Equal(Block, MotorControl.ReadSequence(connection, 0x0300));
            // A block of any length other than 16 is refused with false.
            Assert.False(MotorControl.WriteSequence(connection, 0x0300, new byte[15]));

            Connection booting = Drives.Connect("COM3");
            Assert.Throws<Exception>(() => MotorControl.ReadSequence(booting, 0x0300));
        }

        [Fact]
        public void GetSequenceVersionReadsEachPath()
        {
            byte[] version = new byte[16];
            // Bytes 0x05 and 0x21 give 2.1.5: the nibbles of 0x21 supply 2 and 1, and 0x05
            // supplies the last part.
            version[0] = 0x05;
            version[1] = 0x21;

            Connection connection = Drives.Connect("COM1");
            MotorControl.WriteSequence(connection, 0x0010, version);
            Assert.Equal("2.1.5", MotorControl.GetSequenceVersion(connection));

            connection = Drives.Connect("COM2");
            MotorControl.WriteSequence(connection, 0x0010, version);
            Assert.Equal("2.1.5", MotorControl.GetSequenceVersion(connection));

            connection = Drives.Connect("COM3");
            // The raw Ds command is the 3-byte head followed by the stub's 19-byte body: a
            // little-endian address, 16 data bytes and the #CK checksum. The one reply byte is the
            // stub's 0x06.
            string write = "Ds#0D" + 0x0010.ToHelpProtocol(2) + string.Concat(version.Select(b => ((int)b).ToHelpProtocol(1))) + "#CK";
            connection.Send(write, 1, true);
            Assert.Equal("2.1.5", MotorControl.GetSequenceVersion(connection));
        }

        [Fact]
        public void GetSequenceDescriptionReadsEachPath()
        {
            byte[] text = Encoding.ASCII.GetBytes("Sequence for a stand-in drive 01");

            Connection connection = Drives.Connect("COM1");
            MotorControl.WriteSequence(connection, 0x0014, text.Take(16).ToArray());
            MotorControl.WriteSequence(connection, 0x0024, text.Skip(16).ToArray());
            // The 32 characters span the blocks at 0x0014 and 0x0024, but the description comes
            // back cut to 28 characters.
            Assert.Equal("Sequence for a stand-in driv", MotorControl.GetSequenceDescription(connection));

            connection = Drives.Connect("COM2");
            MotorControl.WriteSequence(connection, 0x0014, text.Take(16).ToArray());
            // On COM2 only the block at 0x0014 counts, so 16 characters come back.
            Assert.Equal("Sequence for a s", MotorControl.GetSequenceDescription(connection));
        }

        [Fact]
        public void PingReportsTheApplicationState()
        {
            Assert.Equal(Enumerations.EnAppState.Run, MotorControl.PingDeviceWithAppStateReturn(Drives.Connect("COM1")));
            // The drive on COM3 reports Unknown, and the unidentified port reports Offline.
            Assert.Equal(Enumerations.EnAppState.Unknown, MotorControl.PingDeviceWithAppStateReturn(Drives.Connect("COM3")));

            List<Connection> all = CommunicationManager.SearchDevices(false);
            Assert.Equal(Enumerations.EnAppState.Offline, MotorControl.PingDeviceWithAppStateReturn(all.Single(c => !c.Identified)));
            all.ForEach(c => c.Dispose());
        }

        [Fact]
        public void VersionsAndInfo()
        {
            Assert.Equal(API.HAL.About.Version, MotorControl.HalVersion);
            Assert.Contains("Article number: 300 102.001\n", API.HAL.About.Info);
            Assert.EndsWith("Used LLL: " + API.LLL.About.Version, API.HAL.About.Info);
            Assert.Equal(API.LLL.About.Info, API.HAL.About.LLL_Info);
            Assert.Contains("Article number: 300 101.001\n", API.HAL.About.LLL_Info);
        }

        [Fact]
        public void DisposeReleasesThePort()
        {
            Connection connection = Drives.Connect("COM1");
            // HeldOpen looks for an open handle on the terminal behind COM1, so disposing one
            // connection or the whole system has to close it.
            Assert.True(Drives.HeldOpen("COM1"));
            MotorControl.DisposeSystem(connection);
            Assert.False(Drives.HeldOpen("COM1"));

            Drives.Connect("COM1");
            Assert.True(Drives.HeldOpen("COM1"));
            MotorControl.Dispose();
            Assert.False(Drives.HeldOpen("COM1"));

            // A new connection after the global Dispose still identifies the drive.
            Assert.True(Drives.Connect("COM1").Identified);
        }
    }
}
