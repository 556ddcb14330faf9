using System.Text;
using DorlaLio.Common;
using Xunit;

namespace DorlaLio.Tests
{
    public class FrameSettingTests
    {
        [Fact]
        public void GetFrame_BuildsLengthNibbleAndChecksum_CheckDataAcceptsIt()
        {
            byte[] frame = FrameSetting.GetFrame(new byte[] { 0x01, 0x02 }, 0x01, 0x42, "22");
            string text = Encoding.ASCII.GetString(frame, 1, frame.Length - 2);
            Assert.Equal(0x7E, frame[0]);
            Assert.Equal(0x0D, frame[frame.Length - 1]);
            // 4 info characters: nibble sum 4, check nibble (~4 + 1) & 0xF = C.
            Assert.StartsWith("220146" + "42" + "C004" + "0102", text);
            Assert.True(FrameSetting.CheckData(frame));
            frame[8] = (byte)'3';
            Assert.False(FrameSetting.CheckData(frame));
        }
    }
}
