/*
 * Builds and checks ASCII-hex command frames. GetFrame hex-encodes the info bytes, adds a header
 * and a length field, and wraps the text between 0x7E and 0x0D with a four-character checksum from
 * GetCheckSum. CheckData recomputes that checksum on a received frame and compares it.
 */
using System;
using System.Text;

namespace DorlaLio.Common
{
    public static class FrameSetting
    {
        /// <summary>
        /// 计算校验和
        /// </summary>
        public static bool CheckData(byte[] data)
        {
            int sum = 0;
            // The checksum is the four bytes just before the final terminator byte. The sum covers
            // index 1 up to there, so it skips the start byte.
            string chkString = System.Text.Encoding.ASCII.GetString(data, data.Length - 5, 4);
            for (int i = 1; i < data.Length - 5; i++)
            {
                sum = sum + data[i];
            }
            string ss = ((ushort)(~(sum % 0x10000) + 1)).ToString("X2").PadLeft(4, '0');
            return ss == chkString;
        }

        /// <summary>
        /// 按要求组建命令格式
        /// </summary>
        public static byte[] GetFrame(byte[] info, byte adr, byte cid2, string pver)
        {
            string infoLength = "0000";
            string infoString = "";
            if (info != null && info.Length != 0)
            {
                for (int i = 0; i < info.Length; i++)
                {
                    infoString += info[i].ToString("X2");
                }
                // The length counts ASCII characters, so each info byte adds 2.
                infoLength = FrameSetting.GetInfoLength(System.Text.Encoding.ASCII.GetBytes(infoString).Length);
            }
            string content = pver + adr.ToString("X2") + "46" + cid2.ToString("X2");
            byte[] chk = System.Text.Encoding.ASCII.GetBytes(content + infoLength + infoString);
            byte[] ss = GetCheckSum(chk, 0, chk.Length);
            byte[] buffer = new byte[chk.Length + 6];
            buffer[0] = 0x7E;
            buffer[buffer.Length - 1] = 0x0D;
            Array.Copy(chk, 0, buffer, 1, chk.Length);
            Array.Copy(ss, 0, buffer, buffer.Length - 5, 4);

            return buffer;
        }

        /// <summary>
        /// 获取信息域长度
        /// </summary>
        private static string GetInfoLength(int leng)
        {
            // Sums the low three nibbles. For example, length 18 (0x012) gives 3, so the top
            // nibble becomes 16-3=13 and the field reads D012.
            short nibbleSum = (short)((leng & 0x0f) + ((leng & 0xf0) >> 4) + ((leng & 0xf00) >> 8));
            byte chk = (byte)(~(nibbleSum % 16) + 1);
            return ((ushort)(leng | chk << 12)).ToString("X4");
        }

        /// <summary>
        /// 计算校验和
        /// </summary>
        private static byte[] GetCheckSum(byte[] chk, int start, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum = sum + chk[i + start];
            }
            // This is the two's complement of the sum modulo 65536. For example, a sum of 0x0100
            // yields FF00.
            string ss = ((ushort)(~(sum % 0x10000) + 1)).ToString("X4");
            return System.Text.Encoding.ASCII.GetBytes(ss);
        }
    }

   
}
