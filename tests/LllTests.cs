/*
 * Releases the MotorControl connections, then opens a bare link on COM1 and checks that Identify
 * returns six ASCII digits and two bytes, and that an unparseable command throws FormatException.
 */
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
            // Frees COM1 from connections made in earlier tests before the bare link opens it.
            MotorControl.Dispose();
            using (var link = new API.LLL.Connection("COM1"))
            {
                byte[] id = link.Identify();

                Assert.Equal("123456"u8.ToArray().Concat(new byte[] { 0x12, 0x03 }), id);
                Assert.Throws<FormatException>(() => link.Send("ID#0G", 8, true));
            }
        }
    }
}
