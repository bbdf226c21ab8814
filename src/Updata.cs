namespace DFU_Program
{
    using System;
    using System.Text;

    /// <summary>
    /// The firmware image being sent, cut into 256-byte packets; the last one may be shorter.
    /// </summary>
    internal class Updata
    {
        public string BeiZhu = "";
        public string FileName = "";
        public string Ver = "";
        public string AppName = "";
        public byte FlashSel;
        public bool Update_Produce_mode = false;
        public uint StartAddr;
        public uint EndAddr;
        public uint PacketNum;
        /// <summary>
        /// The 32-bit sum of the image's bytes, which the device returns for the verify command.
        /// </summary>
        public uint Chack;
        private byte[] FileData = new byte[0];

        /// <summary>
        /// Keeps the image that goes to addr and returns 0, or 1 for an empty image. An
        /// application image (FlashSel 0) gives its model and version through
        /// Program.GetApp_Infor; font data has none, so AppName stays "".
        /// </summary>
        public int ReadFile(uint addr, byte[] data)
        {
            if (data.Length == 0)
            {
                return 1;
            }
            FileData = data;
            StartAddr = addr;
            EndAddr = addr + (uint) data.Length;
            PacketNum = (uint) ((data.Length + 0xff) / 0x100);
            Chack = 0;
            for (int i = 0; i < data.Length; i++)
            {
                Chack += data[i];
            }
            if (FlashSel == 0)
            {
                string[] appInfo = Program.GetApp_Infor(FileName);
                AppName = appInfo[0];
                Ver = appInfo[1];
            }
            return 0;
        }

        public byte[] GetPacket(uint index)
        {
            int start = (int) index * 0x100;
            byte[] packet = new byte[Math.Min(0x100, FileData.Length - start)];
            Array.Copy(FileData, start, packet, 0, packet.Length);
            return packet;
        }

        /// <summary>
        /// Returns the 4 bytes at offset; those past the end of data read as 0.
        /// </summary>
        public static byte[] GetForFiledata(byte[] data, int offset)
        {
            byte[] buffer = new byte[4];
            for (int i = 0; (i < 4) && (offset + i < data.Length); i++)
            {
                buffer[i] = data[offset + i];
            }
            return buffer;
        }

        /// <summary>
        /// Reads the 4 bytes little-endian, as the ARM image's vector table holds them.
        /// </summary>
        public static int GetAddrForbyte(byte[] data)
        {
            return data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24);
        }

        /// <summary>
        /// Returns the zero-terminated ASCII string at offset.
        /// </summary>
        public static string GetStringForFiledata(byte[] data, int offset)
        {
            int end = offset;
            while ((end < data.Length) && (data[end] != 0))
            {
                end++;
            }
            return Encoding.ASCII.GetString(data, offset, end - offset);
        }
    }
}
