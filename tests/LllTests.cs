using System;
using System.Linq;
using Xunit;
using Zalretec.SequenceDownUploader.HW.API;

namespace ObleRix.Tests
{
    public class LllTests
    {
        [Fact]
        public void IdentifyOverTheBareLink()
        {
            MotorControl.Dispose();
            using (var link = new API.LLL.Connection("COM1"))
            {
                byte[] id = link.Identify();

                Assert.Equal("123456"u8.ToArray().Concat(new byte[] { 0x12, 0x03 }), id);
                Assert.Throws<FormatException>(() => link.Send("ID#0G", 8, true));

                // "R2" gets no answer, so the reply is that of "R1": its echo differs in the second
                // byte, past the one data byte asked for.
                Assert.Equal("Echo invalid!", Assert.Throws<FormatException>(() => link.Send("R2#0DR1#0D", 1, true)).Message);
            }
        }
    }
}
