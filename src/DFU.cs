/*
 * Drives a flash update of a USB device over a framed command protocol. IsConnected() stores the
 * chosen device in the shared DFU_DEV, which Upgrade, SendComm and Reboot all use, so it must
 * succeed before any of them. Upgrade loads the image into the static Updata, opens the device and
 * hands over to UpdataonefileToUsb. That method runs parameter query, erase control, packet write,
 * checksum verify and re-query, in that order, as SendComm round trips whose replies are parsed by
 * Protocol.AnalyzePacket and judged by Status. Progress goes out through the ProgressChangeDele
 * callback, and a failing step ends the run with its own code.
 */
namespace DFU_Program
{
    using LibUsbDotNet;
    using LibUsbDotNet.DeviceNotify;
    using LibUsbDotNet.Main;
    using System;
    using System.IO;
    using System.Windows.Forms;

    internal class DFU
    {
        /// <summary>
        /// Holds the image of the current run. Each Upgrade replaces it, so two upgrades running at
        /// once would share and overwrite it.
        /// </summary>
        private static Updata Updata;
        /// <summary>
        /// Matched as lowercase substrings of a device's VID string. The notify handler in Program
        /// treats a device with index 1 as being in normal mode and one with index 0 as being in
        /// update mode.
        /// </summary>
        public static string[] SupportVids = new string[] { "09e2", "09c5" };
        /// <summary>
        /// Set by IsConnected(), and keeps its last value when no device matches.
        /// </summary>
        public static UsbDevice_Printer DFU_DEV;

        /// <summary>
        /// The VID string is lowercased and tested with Contains, so any longer string that holds a
        /// listed ID also matches. The loop stops at the first hit.
        /// </summary>
        private static bool SupportedVid(string vidstr)
        {
            for (int i = 0; i < SupportVids.Length; i++)
            {
                if (vidstr.ToLower().Contains(SupportVids[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// vidpid is not lowercased while the VID is, so callers must pass it in lowercase. Unlike
        /// the overload without arguments, this one leaves DFU_DEV untouched.
        /// </summary>
        public static bool IsConnected(string vidpid)
        {
            bool found = false;
            foreach (UsbDevice_Printer printer in UsbDevice_Printer.GetPrinterList())
            {
                if (printer.PRINTER_VID.ToLower().Contains(vidpid))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Takes the first printer, in GetPrinterList order, whose VID holds either supported ID,
        /// and stores it for later calls.
        /// </summary>
        public static bool IsConnected() {
            bool found = false;
            foreach (UsbDevice_Printer printer in UsbDevice_Printer.GetPrinterList()) {
                if (SupportedVid(printer.PRINTER_VID)) { 
                    DFU_DEV = printer;
                    found = true;
                    break;
                }            
            }
            return found;
        }

        /// <summary>
        /// Returns 0 on success and -1 on any failure. The device is opened here and closed again
        /// once the transfer has ended.
        /// </summary>
        public static int Upgrade(bool jg, string path, ProgressChangeDele ProgressChange, FlashSel flashSel, bool Update_Pro_Flag)
        {
            int result = 0;
            Updata = new Updata();
            Updata.BeiZhu = "APP ";
            Updata.FileName = path;
            Updata.Ver = "未知";
            Updata.FlashSel = (byte) flashSel;
            // The whole image is read into memory. A missing or unreadable file throws out of
            // Upgrade instead of giving -1.
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int) stream.Length);
            stream.Close();
            uint addr = 0;
            // The application image goes to a fixed flash address and switches on production mode
            // in Updata. The font image starts at address 0.
            if (flashSel == FlashSel.FlashSel_app)
            {
                addr = 0x8078000;
                Updata.Update_Produce_mode = true;
            }
            else if (flashSel == FlashSel.FlashSel_font)
            {
                addr = 0;
            }
            // A ReadFile result of 0 means the image was accepted. Any other value ends the run
            // before the device is opened.
            if (Updata.ReadFile(addr, data) == 0)
            {
                ProgressChange.Invoke(jg, -1, 0, 0, ">文件读取完成,升级程序固件版本为" + Updata.Ver, "文件读取完成");
            }
            else
            {
                ProgressChange.Invoke(jg, -1, 0, 0, ">文件读取失败", "文件读取失败");
                return -1;
            }
            // A failed open returns -1 at once, with no Close call.
            if (DFU_DEV.Open())
            {
            }
            else
            {
                ProgressChange.Invoke(jg, -1, 0, 0, ">USB打开失败", "USB打开失败");
                return -1;
            }
            // The device is closed on both outcomes. The stage code from UpdataonefileToUsb is
            // folded into -1, and only success is reported here.
            if (UpdataonefileToUsb(jg, Updata, ProgressChange) != 0)
            {
                DFU_DEV.Close();
                result = -1;
            }
            else
            {
                DFU_DEV.Close();
                ProgressChange.Invoke(jg, -1, 0, 0, ">升级完成", "升级完成");
            }
            return result;
        }

        /// <summary>
        /// Returns 1 once the command is written and a reply read, and 0 when the write or the
        /// read fails; a reply that does not parse shows up later, when AnalyzePacket yields an
        /// empty Para.
        /// </summary>
        public static int SendComm(byte Type, byte[] Para, int Paralen, out byte[] redata, int readlength, int readTimeout)
        {
            redata = new byte[0];
            // Write always waits up to 2000 ms, whatever readTimeout is.
            byte[] buffer = Protocol.Package(Type, Para, (uint) Paralen);
            if (!DFU_DEV.Write(buffer, 2000))
            {
                return 0;
            }
            // The buffer is passed by ref, so Read may replace it. readlength is passed on as the
            // requested length.
            byte[] readBuff = new byte[1024];
            if (!DFU_DEV.Read(ref readBuff, readlength, readTimeout))
            {
                return 0;
            }
            // redata gets a copy of the buffer as it stands after Read, at its full length.
            redata = new byte[readBuff.Length];
            for (int i = 0; i < readBuff.Length; i++)
            {
                redata[i] = readBuff[i];
            }
            return 1;
        }

        /// <summary>
        /// Sends every byte of Para as the parameters.
        /// </summary>
        public static int SendComm(byte Type, byte[] Para, out byte[] redata, int readlength, int readTimeout)
        {
            return SendComm(Type, Para, Para.Length, out redata, readlength, readTimeout);
        }

        /// <summary>
        /// Sends the command with no parameters.
        /// </summary>
        public static int SendComm(byte Type, out byte[] redata, int readlength, int readTimeout)
        {
            return SendComm(Type, new byte[0], out redata, readlength, readTimeout);
        }

        /// <summary>
        /// The status byte that leads a reply's parameters; a reply that did not parse, or that
        /// carries no parameters, has none and gives 0xff, which ErrCode names as undefined.
        /// </summary>
        private static byte Status(byte[] para)
        {
            if (para.Length == 0)
            {
                return 0xff;
            }
            return para[0];
        }

        /// <summary>
        /// Returns 0 on success, or a stage code: 6 for the query or the model checks, 7 for erase
        /// control, 8 for a packet write, 9 for verify and 10 for the final query. When SendComm
        /// itself fails, the code is returned without a message.
        /// </summary>
        private static int UpdataonefileToUsb(bool jg, Updata ud, ProgressChangeDele DisplayUpdatePro)
        {
            int index = 0;
            DisplayUpdatePro.Invoke(jg, -1, 0, 0, ">查询设备参数:", "查询设备参数");
            byte[] readData = new byte[0];
            // Command 2 asks for the device parameters, reading up to 300 bytes within 3000 ms.
            if (SendComm(2, out readData, 300, 3000) == 1)
            {
                byte replyType;
                byte[] para = new byte[0];
                Protocol.AnalyzePacket(readData, out replyType, out para);
                DeviceInf inf = new DeviceInf();
                // A status byte of 0 after the echoed type means success.
                if ((replyType == 2) && (Status(para) == 0))
                {
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, " 查询设备参数成功", "查询设备参数成功");
                    // Drops the leading status byte so that GetDeviceInf sees only the key:value
                    // text.
                    byte[] inData = new byte[para.Length - 1];
                    for (index = 0; index < inData.Length; index++)
                    {
                        inData[index] = para[index + 1];
                    }
                    inf.GetDeviceInf(inData);
                }
                else
                {
                    string message = "查询设备参数失败" + replyType.ToString("X2") + " " + ErrCode.ErrCodeToStr(Status(para));
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, message, "查询设备参数失败");
                    return 6;
                }
                // An image naming an application must match the device's APPSoftName. Two specific
                // model names are accepted for each other, and an empty AppName skips the check.
                // On a mismatch, command 7 (the one Reboot sends) is issued, its reply is ignored,
                // and the run stops with 6.
                if (((ud.AppName != "") && ((ud.AppName != inf.APPSoftName) && (((ud.AppName != "QR-365") || (inf.APPSoftName != "QR-386C")) && ((ud.AppName != "QR-386C") || (inf.APPSoftName != "QR-365"))))) && (ud.AppName != inf.APPSoftName))
                {
                    SendComm(7, out readData, 100, 100);
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, " 设备型号不匹配，无法升级...", " 设备型号不匹配，无法升级...");
                    return 6;
                }
                // A device whose SoftwareVersion contains PEX takes only an image whose Ver also
                // contains it. The reverse case is not checked.
                if (inf.SoftwareVersion.Contains("PEX"))
                {
                    if (!ud.Ver.Contains("PEX"))
                    {
                        SendComm(7, out readData, 100, 100);
                        DisplayUpdatePro.Invoke(jg, -1, 0, 0, " 设备型号不匹配，无法升级...", " 设备型号不匹配，无法升级...");
                        return 6;
                    }
                }
            }
            else
            {
                return 6;
            }
            DisplayUpdatePro.Invoke(jg, -1, 0, 0, ">发送升级控制命令:", "发送升级控制命令");
            // The layout is the flash selector, then StartAddr and EndAddr as big-endian 32-bit
            // values, 9 bytes in all. The verify step reuses it.
            byte[] data = new byte[9];
            data[0] = ud.FlashSel;
            Protocol.Uint32ToByte(data, 1, ud.StartAddr);
            Protocol.Uint32ToByte(data, 5, ud.EndAddr);
            // Command 3 is allowed 5000 ms. A zero status is reported as the needed space having
            // been erased.
            if (SendComm(3, data, out readData, 100, 5000) == 1)
            {
                byte replyType;
                byte[] para = new byte[0];
                Protocol.AnalyzePacket(readData, out replyType, out para);
                if ((replyType == 3) && (Status(para) == 0))
                {
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, " 所需空间擦除成功", "所需空间擦除成功");
                }
                else
                {
                    string message = " 升级控制命令失败" + replyType.ToString("X2") + " " + ErrCode.ErrCodeToStr(Status(para));
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, message, "升级控制命令失败");
                    return 7;
                }
            }
            else
            {
                return 7;
            }
            DisplayUpdatePro.Invoke(jg, -1, 0, 0, ">升级数据写入中:", "升级数据写入中");
            string info = "";
            // Selector 0 labels firmware and 1 labels font, matching the FlashSel values. Any
            // other selector leaves the label empty.
            if (ud.FlashSel == 0)
            {
                info = "正在写固件数据";
            }
            else if (ud.FlashSel == 1)
            {
                info = "正在写字库数据";
            }
            // Per-packet header: selector in byte 0, packet index big-endian in bytes 1 to 4, and
            // packet length in bytes 5 and 6 with the high byte first. A 256-byte packet gives 1
            // and 0 in bytes 5 and 6.
            byte[] param = new byte[7];
            param[0] = ud.FlashSel;
            index = 0;
            // Packets go strictly in index order from 0, and each must be acknowledged with type 4
            // and status 0 before the next. One bad reply stops the run with 8.
            while (index < ud.PacketNum)
            {
                byte[] replyPara;
                byte progress;
                Protocol.Uint32ToByte(param, 1, (uint) index);
                byte[] packet = ud.GetPacket((uint) index);
                param[5] = (byte)(packet.Length / 0x100);
                param[6] = (byte)(packet.Length % 0x100);
                byte[] para = new byte[param.Length + packet.Length];
                for (int i = 0; i < param.Length; i++)
                {
                    para[i] = param[i];
                }
                for (int j = 0; j < packet.Length; j++)
                {
                    para[param.Length + j] = packet[j];
                }
                if (SendComm(4, para, out readData, 100, 3000) == 1)
                {
                    byte replyType;
                    Protocol.AnalyzePacket(readData, out replyType, out replyPara);
                    if ((replyType != 4) || (Status(replyPara) != 0))
                    {
                        string message = " 升级中失败" + replyType.ToString("X2") + " " + ErrCode.ErrCodeToStr(Status(replyPara));
                        DisplayUpdatePro.Invoke(jg, -1, 0, 0, message, " 升级中失败");
                        return 8;
                    }
                }
                else
                {
                    return 8;
                }
                // Only the last packet reports 100. For earlier ones, integer division keeps the
                // value below 100; for example, index 10 of 50 packets gives 1000 / 50 = 20.
                if (index == (ud.PacketNum - 1))
                {
                    progress = 100;
                }
                else
                {
                    progress = (byte) ((100 * (uint) index) / ud.PacketNum);
                }
                // Style 1 prints a star per packet. The final call passes 100 as both numbers, so
                // CmdSreemOp ends the line with the percentage.
                if (progress < 100)
                {
                    DisplayUpdatePro.Invoke(jg, -1, progress, 1, "*", info);
                }
                else
                {
                    DisplayUpdatePro.Invoke(jg, 100, 100, 1, "*", info);
                }
                index++;
            }
            DisplayUpdatePro.Invoke(jg, -1, 100, 0, " 升级数据写入完毕", "升级数据写入完毕");
            DisplayUpdatePro.Invoke(jg, -1, 0, 0, ">升级数据校验中:", "升级数据校验中");
            // data is rewritten with the same selector and range for command 6, using the control
            // layout.
            data[0] = ud.FlashSel;
            Protocol.Uint32ToByte(data, 1, ud.StartAddr);
            Protocol.Uint32ToByte(data, 5, ud.EndAddr);
            // Command 6 asks the device for a checksum of the written range and is allowed 40000
            // ms.
            if (SendComm(6, data, out readData, 100, 40000) == 1)
            {
                byte replyType;
                byte[] para;
                Protocol.AnalyzePacket(readData, out replyType, out para);
                if ((replyType == 6) && (Status(para) == 0))
                {
                    // The device checksum follows the status byte, big-endian in para[1] to
                    // para[4]; bytes 12 34 56 78 give 0x12345678, which must equal the image's
                    // Chack. A reply with fewer than five parameter bytes throws here.
                    uint checksum = 0;
                    checksum += ((uint) para[1]) << 24;
                    checksum += ((uint) para[2]) << 16;
                    checksum += ((uint) para[3]) << 8;
                    checksum += para[4];
                    if (ud.Chack == checksum)
                    {
                        DisplayUpdatePro.Invoke(jg, -1, 20, 0, " 校验成功", "校验成功");
                    }
                    else
                    {
                        string message = " 校验失败" + ud.Chack.ToString("X8") + " " + checksum.ToString("X8");
                        DisplayUpdatePro.Invoke(jg, -1, 0, 0, message, "校验失败");
                        return 9;
                    }
                }
                else
                {
                    string message = " 校验命令失败" + replyType.ToString("X2") + " " + ErrCode.ErrCodeToStr(Status(para));
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, message, "校验命令失败");
                    return 9;
                }
            }
            else
            {
                return 9;
            }
            DisplayUpdatePro.Invoke(jg, -1, 80, 0, ">查询升级后的设备参数:", "查询升级后的设备参数");
            // The re-query reads within 2000 ms. Only the reply's type and status decide the
            // outcome; the parsed details stay local.
            if (SendComm(2, out readData, 300, 2000) == 1)
            {
                byte replyType;
                byte[] para;
                Protocol.AnalyzePacket(readData, out replyType, out para);
                if ((replyType == 2) && (Status(para) == 0))
                {
                    DisplayUpdatePro.Invoke(jg, -1, 100, 0, " 查询升级后设备参数成功", "查询升级后设备参数成功");
                    DeviceInf inf = new DeviceInf();
                    inf.GetDeviceInf(para);
                }
                else
                {
                    string message = " 查询设备参数失败" + replyType.ToString("X2") + " " + ErrCode.ErrCodeToStr(Status(para));
                    DisplayUpdatePro.Invoke(jg, -1, 0, 0, message, "查询设备参数失败");
                    return 10;
                }
            }
            else
            {
                return 10;
            }
            return 0;
        }

        /// <summary>
        /// DFU_DEV must already be set by IsConnected(). Both the reply to command 7 and any
        /// failure are ignored.
        /// </summary>
        public static void Reboot()
        {
            byte[] buffer = null;
            DFU_DEV.Open();
            SendComm(7, out buffer, 100, 100);
            DFU_DEV.Close();
        }

        /// <summary>
        /// Cast to byte, these values become the selector byte of the control, write and verify
        /// commands.
        /// </summary>
        public enum FlashSel
        {
            FlashSel_app,
            FlashSel_font
        }

        /// <summary>
        /// jg picks the console format over tagged lines in CmdSreemOp. progress1 and progress2 are
        /// the two numbers it may print, and Style picks whole-line or inline output.
        /// </summary>
        public delegate void ProgressChangeDele(bool jg, int progress1, int progress2, int Style, string info1, string info2);
    }
}
