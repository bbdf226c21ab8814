/*
 * Builds and parses the frames exchanged with the device and turns reply contents into readable
 * text. Package wraps a command type and its parameters in an inner packet, then in an outer frame
 * that ends with an 8-bit sum. AnalyzePacket undoes both layers through PacketAnalyze and then
 * PacketPro, giving the reply type and parameters. ErrCode names a reply's status byte, and
 * DeviceInf parses the key:value text of a parameter-query reply.
 */
namespace DFU_Program
{
    using System;

    internal class ErrCode
    {
        /// <summary>
        /// Codes 0 to 10 have their own messages. Every other value, including the 0xff that
        /// DFU.Status gives for an empty reply, maps to the undefined-code message.
        /// </summary>
        public static string ErrCodeToStr(byte Err)
        {
            string msg = "";
            switch (Err)
            {
                case 0:
                    msg = "无错误";
                    break;

                case 1:
                    msg = "未知指令";
                    break;

                case 2:
                    msg = "发送数据格式错误";
                    break;

                case 3:
                    msg = "目标存储器不存在";
                    break;

                case 4:
                    msg = "升级起始未知对齐错误";
                    break;

                case 5:
                    msg = "升级内容超过规定范围";
                    break;

                case 6:
                    msg = "目标存储器写保护";
                    break;

                case 7:
                    msg = "升级包顺序错误";
                    break;

                case 8:
                    msg = "存储器初始化失败";
                    break;

                case 9:
                    msg = "存储器写失败";
                    break;

                case 10:
                    msg = "写入内容校验失败";
                    break;

                default:
                    msg = "未定义错误代码";
                    break;
            }
            return msg;
        }
    }

    internal class DeviceInf
    {
        /// <summary>
        /// Each field keeps its placeholder text until a matching key is parsed.
        /// </summary>
        public string APPSoftName = "未知";
        public string BootCPUID = "未知";
        public string BootJmapAddr = "未知";
        public string BootMaxAppSize = "未知";
        public string BootZiku = "未知";
        public string BootZikuSize = "未知";
        public string Brand = "未知";
        public string Company = "未知";
        public string FirmwareVersion = "未知";
        public string HardwareVersion = "未知";
        public string ProductModel = "未知";
        public string SoftwareVersion = "未知";

        public int GetDeviceInf(byte[] InfData)
        {
            // Decodes as ASCII, so bytes above 127 become question marks.
            string infStr = System.Text.Encoding.ASCII.GetString(InfData);
            return GetDeviceInf(infStr);
        }

        public int GetDeviceInf(byte[] InfData, int len)
        {
            string infStr = System.Text.Encoding.ASCII.GetString(InfData, 0, len);
            return GetDeviceInf(infStr);
        }

        /// <summary>
        /// Splits on commas, then each entry on colons. An entry with no colon or with several
        /// colons is dropped, unknown keys are ignored, and a repeated key keeps its last value.
        /// For example, AN:X,SV:1.2 sets APPSoftName to X and SoftwareVersion to 1.2. The result is
        /// always 1.
        /// </summary>
        public int GetDeviceInf(string InfStr)
        {
            string[] entries = InfStr.Split(new char[] { ',' });
            foreach (string entry in entries)
            {
                string[] pair = entry.Split(new char[] { ':' });
                if (pair.Length == 2)
                {
                    string key = pair[0];
                    if (key != null)
                    {
                        if (key == "CO")
                        {
                            this.Company = pair[1];
                        }
                        if (key == "BR")
                        {
                            this.Brand = pair[1];
                        }
                        if (key == "PR")
                        {
                            this.ProductModel = pair[1];
                        }
                        if (key == "HV")
                        {
                            this.HardwareVersion = pair[1];
                        }
                        if (key == "FV")
                        {
                            this.FirmwareVersion = pair[1];
                        }
                        if (key == "JA")
                        {
                            this.BootJmapAddr = pair[1];
                        }
                        if (key == "MS")
                        {
                            this.BootMaxAppSize = pair[1];
                        }
                        if (key == "ZK")
                        {
                            this.BootZiku = pair[1];
                        }
                        if (key == "ZS")
                        {
                            this.BootZikuSize = pair[1];
                        }
                        if (key == "CID")
                        {
                            this.BootCPUID = pair[1];
                        }
                        if (key == "AN")
                        {
                            this.APPSoftName = pair[1];
                        }
                        if (key == "SV")
                        {
                            this.SoftwareVersion = pair[1];
                        }
                    }
                }
            }
            return 1;
        }
    }

    internal class Protocol
    {
        /// <summary>
        /// The inner packet is the type, the fixed bytes 0 0 1, the parameter length as two
        /// big-endian bytes, then the parameters. The outer frame is 1B 10, the inner length as two
        /// big-endian bytes, two bytes left at 0, the inner packet, and a final byte holding the
        /// low 8 bits of the sum of all earlier bytes.
        /// </summary>
        public static byte[] Package(byte Type, byte[] Para, uint ParaLen)
        {
            // A length beyond Para gives an empty frame instead of reading past the array.
            if (ParaLen > Para.Length)
            {
                return new byte[0];
            }
            byte[] bufferpara = new byte[ParaLen + 6];
            bufferpara[0] = Type;
            bufferpara[1] = 0;
            bufferpara[2] = 0;
            bufferpara[3] = 1;
            // These two bytes hold ParaLen modulo 65536, so the parameters must stay below 65536
            // bytes to be described correctly.
            bufferpara[4] = (byte)(ParaLen / 0x100);
            bufferpara[5] = (byte)(ParaLen % 0x100);
            for (int i = 0; i < ParaLen; i++)
            {
                bufferpara[6 + i] = Para[i];
            }
            // Seven bytes wrap the inner packet: six header bytes and one checksum. Package(2)
            // gives 1B 10 00 06 00 00 02 00 00 01 00 00 34, since 0x1B+0x10+0x06+0x02+0x01 = 0x34.
            // Its 13 bytes are also the shortest frame PacketAnalyze accepts.
            byte[] frame = new byte[bufferpara.Length + 7];
            frame[0] = 0x1b;
            frame[1] = 0x10;
            frame[2] = (byte)(bufferpara.Length / 0x100);
            frame[3] = (byte)(bufferpara.Length % 0x100);
            for (int j = 0; j < bufferpara.Length; j++)
            {
                frame[6 + j] = bufferpara[j];
            }
            byte checksum = 0;
            for (int k = 0; k < frame.Length - 1; k++)
            {
                // Byte addition wraps, keeping only the low 8 bits of the running sum.
                checksum += frame[k];
            }
            frame[frame.Length - 1] = checksum;
            return frame;
        }

        public static byte[] Package(byte Type, byte[] Para)
        {
            return Package(Type, Para, (uint) Para.Length);
        }

        public static byte[] Package(byte Type)
        {
            return Package(Type, new byte[0], 0);
        }

        /// <summary>
        /// Checks for a length of 13 to 320, the 1B 10 header and the trailing sum, then returns
        /// bytes 6 to Datalen-2 as the inner packet. The length field in bytes 2 and 3 is never
        /// compared with Datalen.
        /// </summary>
        private static int PacketAnalyze(byte[] ReadData, uint Datalen, out byte[] Paket)
        {
            Paket = new byte[0];
            if ((Datalen < 13) || (Datalen > 320))
            {
                return 0;
            }
            if (Datalen > ReadData.Length)
            {
                return 0;
            }
            if ((ReadData[0] != 0x1b) || (ReadData[1] != 0x10))
            {
                return 0;
            }
            int sum = 0;
            for (int i = 0; i < (Datalen - 1); i++)
            {
                sum += ReadData[i];
            }
            // The int sum is cut to its low byte, matching the way Package builds the checksum.
            if (((byte) sum) != ReadData[Datalen - 1])
            {
                return 0;
            }
            Paket = new byte[Datalen - 7];
            for (int j = 0; j < (Datalen - 7); j++)
            {
                Paket[j] = ReadData[j + 6];
            }
            return 1;
        }

        /// <summary>
        /// Requires the six-byte inner header and a declared length of at most 300. Para is
        /// everything after the header, not cut to the declared length.
        /// </summary>
        private static int PacketPro(byte[] packet, out byte Type, out byte[] Para)
        {
            Type = 0;
            Para = new byte[0];
            if (packet.Length < 6)
            {
                return 0;
            }
            if ((packet[4] * 0x100) + packet[5] > 300)
            {
                return 0;
            }
            Type = packet[0];
            Para = new byte[packet.Length - 6];
            for (int i = 0; i < (packet.Length - 6); i++)
            {
                Para[i] = packet[i + 6];
            }
            return 1;
        }

        public static int AnalyzePacket(byte[] Data, out byte Type, out byte[] Para)
        {
            return AnalyzePacket(Data, (uint) Data.Length, out Type, out Para);
        }

        /// <summary>
        /// On any failure, Type stays 0 and Para stays empty, so a caller's type comparison fails
        /// and DFU.Status gives 0xff.
        /// </summary>
        public static int AnalyzePacket(byte[] Data, uint Datalen, out byte Type, out byte[] Para)
        {
            byte[] buffer;
            Type = 0;
            Para = new byte[0];
            if (PacketAnalyze(Data, Datalen, out buffer) != 1)
            {
                return 0;
            }
            if (PacketPro(buffer, out Type, out Para) != 1)
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Writes va big-endian into index to index+3, so 0x12345678 becomes 12 34 56 78. The array
        /// needs room for four bytes at index.
        /// </summary>
        public static void Uint32ToByte(byte[] by, uint index, uint va)
        {
            by[index] = (byte) (va >> 24);
            by[index + 1] = (byte) (va >> 16);
            by[index + 2] = (byte) (va >> 8);
            by[index + 3] = (byte) va;
        }
    }
}
