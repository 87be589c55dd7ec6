using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ObleRix.API.HAL;
using Zalretec.SequenceDownUploader.HW.API;

namespace ObleRix.Tests
{
    public class HalTests
    {
        [Fact]
        public void DataTablesDecodeTheDrivesBytes()
        {
            Connection connection = Drives.Connect("COM1");

            DataTable ident = connection.TrackingDataList.Single(t => t.Command == "RI#0D").Get();
            // The stub answers RI with 262222007 as four little-endian bytes, and the table
            // reports it as 262222.007.
            Assert.Equal(262222.007, (double)ident.DataRecList[0].Value, 6);

            // These sixteen bytes fill one stub memory block. 0x2E,0xFB read as a little-endian
            // signed 16-bit value are -1234, reported as -123.4. 0x05 has bits 0 and 2 set,
            // reported as Enabled=1 | Reverse=0 | Brake=1. The last 12 bytes are text.
            byte[] block = new byte[] { 0x2E, 0xFB, 0x01, 0x05 }.Concat("Stand-in 12c"u8.ToArray()).ToArray();
            MotorControl.WriteSequence(connection, 0x0100, block);
            DataTable memory = connection.TrackingDataList.Single(t => t.Command == "DS#0D#XL2[0x0100]#CK").Get();
            Assert.Equal(-123.4, memory.DataRecList[1].Value);
            Assert.Equal("Speed", memory.DataRecList[2].Value);
            Assert.Equal("Enabled=1 | Reverse=0 | Brake=1", memory.DataRecList[3].Value);
            Assert.Equal("Stand-in 12c", memory.DataRecList[4].Value);
            Assert.Contains("  - Mode                   : Speed\n", memory.ToString());

            // A later read of the same table leaves the earlier table's values as they were.
            MotorControl.WriteSequence(connection, 0x0100, new byte[16]);
            connection.TrackingDataList.Single(t => t.Command == "DS#0D#XL2[0x0100]#CK").Get();
            Assert.Equal("Speed", memory.DataRecList[2].Value);

            Assert.Equal(16.0, connection.OnlineDataList.Single().Get().DataRecList[0].Value);
        }

        [Fact]
        public void CommandTableSendAsksForParameters()
        {
            Connection connection = Drives.Connect("COM1");
            CommandTable setState = connection.CommandsList.Single(c => c.Command.StartsWith("RS"));
            Assert.Equal("Event not subscribed!", Assert.Throws<Exception>(() => setState.Send()).Message);

            // The handler reads state at each Send, so changing it changes the next argument. The
            // stub's RS stores that byte, and R1 returns it to the ping.
            int state = 32;
            setState.ParamsRequestEvent += (sender, args) => new List<object> { state };
            Assert.True(setState.Send());
            Assert.Equal(Enumerations.EnAppState.Homing_Init, MotorControl.PingDeviceWithAppStateReturn(connection));
            state = 5;
            Assert.Equal("Enum value doesn't exist", Assert.Throws<Exception>(() => setState.Send()).Message);
            state = 16;
            Assert.True(setState.SendWithTimeout(1000));
            Assert.Equal(Enumerations.EnAppState.Run, MotorControl.PingDeviceWithAppStateReturn(connection));

            CommandTable write = connection.CommandsList.First(c => c.Command.StartsWith("Ds"));
            // Parameters with the symbol $ad get the address 0x0200, and all others get 300, which
            // is above a byte's range; every byte then reads back as 255.
            write.ParamsRequestEvent += (sender, args) => args.ParameterList.Select(p => (object)(p.Symbol == "$ad" ? 0x0200 : 300)).ToList();
            Assert.True(write.Send());
            Assert.All(MotorControl.ReadSequence(connection, 0x0200), b => Assert.Equal(255, b));

            CommandTable wide = connection.CommandsList.Single(c => c.Command.Contains("#XL8"));
            // The two longs fill the block least significant byte first, so memory at 0x0400 reads
            // 0 to 15.
            wide.ParamsRequestEvent += (sender, args) => new List<object> { 0x0400, 0x0706050403020100L, 0x0F0E0D0C0B0A0908L };
            Assert.True(wide.Send());
            Assert.Equal(Enumerable.Range(0, 16).Select(b => (byte)b), MotorControl.ReadSequence(connection, 0x0400));
        }

        [Fact]
        public void ToHelpProtocolWritesTemplateBytes()
        {
            // Bytes are written least significant first unless the flag is set, wider counts pad
            // with zero bytes, and a string gives one byte per character.
            Assert.Equal("#34#12", 0x1234.ToHelpProtocol(2));
            Assert.Equal("#12#34", 0x1234.ToHelpProtocol(2, true));
            Assert.Equal("#00#12#34", 0x1234.ToHelpProtocol(3, true));
            Assert.Equal("#41#42", "AB".ToHelpProtocol());
        }
    }
}
