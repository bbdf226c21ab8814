/*
 * Runs the updater from the console in one of two modes. With arguments, it reads image paths and
 * flags, sends a fixed command to a device that is not yet in update mode, then flashes the
 * application and font images in turn through DFU.Upgrade. Without arguments, it takes an image
 * from the working directory and reacts to USB change events. A device in normal mode is sent that
 * command, and one in update mode starts Update on a worker thread. Static status fields carry
 * state between those events, and CmdSreemOp renders progress in both modes.
 */
namespace DFU_Program
{
    using LibUsbDotNet.DeviceNotify;
    using System;
    using System.IO;
    using System.Threading;

    internal class Program
    {
        /// <summary>
        /// Starts as an unstarted placeholder so that IsAlive can be tested. It is replaced by a
        /// running Update thread when an update-mode device appears.
        /// </summary>
        public Thread DFU_Update;
        /// <summary>
        /// Flipped by every notify event: a call while it is true counts as a disconnect, and a
        /// call while it is false looks for a device.
        /// </summary>
        public bool isPrinterConnected = false;
        public static string SoftwareVer = "V0.0.6";
        public static string _app = null;
        public static string _ver = null;
        public static string _Product_Model = null;
        public static bool _reboot = false;
        public static USB_Mode _Update_Status = USB_Mode.DISCONNECTED;
        public static bool Update_Produce_flag = false;
        /// <summary>
        /// Set when Update ends, whatever the outcome, so the next attach is consumed without
        /// action.
        /// </summary>
        public static bool Upgrate_Finished = false;
        /// <summary>
        /// Time of the last fixed command sent in the notify handler, for GetTimeInfo to compare
        /// against.
        /// </summary>
        public static DateTime CurTime;

        public Program() {
        }

        /// <summary>
        /// With Outin true, form 0 writes a full line, prefixed by a when a is not negative, and
        /// form 1 writes inline, closing the line with a% when a equals b. For example, (true, -1,
        /// 40, 1, "*", ...) writes * and (true, 100, 100, 1, "*", ...) writes *100% and a newline.
        /// Other forms write nothing. With Outin false, the output is one line of the form b#s2.
        /// </summary>
        public static void CmdSreemOp(bool Outin, int a, int b, int form, string s1, string s2)
        {
            if (Outin)
            {
                if (form == 0)
                {
                    if (a >= 0)
                    {
                        Console.WriteLine(a + " " + s1);
                    }
                    else
                    {
                        Console.WriteLine(s1);
                    }
                }
                else if (form == 1)
                {
                    if (a >= 0)
                    {
                        Console.Write(s1);
                        if (a == b)
                        {
                            Console.WriteLine(a + "%");
                        }
                    }
                    else
                    {
                        Console.Write(s1);
                    }
                }
            }
            else
            {
                Console.WriteLine(b + "#" + s2);
            }
        }

        /// <summary>
        /// The empty body only gives the placeholder thread a start method; that thread is never
        /// started.
        /// </summary>
        private void idle() {
        
        }
        /// <summary>
        /// Runs on the worker thread and flashes the image named by App into the device chosen by
        /// the notify handler. On success it marks the update complete and restarts the device.
        /// </summary>
        private static void Update()
        {
            DFU.ProgressChangeDele setCur = new DFU.ProgressChangeDele(CmdSreemOp);
            if (DFU.Upgrade(true, App, setCur, DFU.FlashSel.FlashSel_app, Update_Produce_flag) == 0)
            {
                setCur(true, -1, 100, 0, ">固件升级完成", "固件升级完成");
                Update_Status = USB_Mode.UPDATE_COMPLETE;
                DFU.Reboot();
            }
            Upgrate_Finished = true;
        }

        /// <summary>
        /// The event arguments are never inspected. The handler alternates between disconnect and
        /// connect handling based on isPrinterConnected.
        /// </summary>
        private void _usbNotifier_OnDeviceNotify(object sender, DeviceNotifyEventArgs e) {          
            if (this.isPrinterConnected == true)
            {
                isPrinterConnected = false;
                Update_Status = Program.USB_Mode.DISCONNECTED;
                Console.WriteLine(">设备已断开连接");
            }
            else 
            {
                // IsConnected() also sets DFU.DFU_DEV, which both branches below use.
                if (DFU.IsConnected())
                {
                    isPrinterConnected = true;
                    if (Upgrate_Finished == false)
                    {
                        // A device with the second ID that is not yet updated gets a fixed
                        // five-byte command, written raw without Protocol framing, and CurTime is
                        // noted.
                        if ((DFU.DFU_DEV.PRINTER_VID.ToLower().Contains(DFU.SupportVids[1])) && (Update_Status != USB_Mode.UPDATE_COMPLETE))//正常模式下inf插的时候
                        {
                            Update_Status = Program.USB_Mode.NORMAL;
                            Console.WriteLine(">已检测到匹配的设备");
                            Console.WriteLine(">等待进入DFU模式...");
                            DFU.DFU_DEV.Open();
                            DFU.DFU_DEV.Write(new byte[] { 0x10, 0xff, 0x12, 0xaa, 0xaa }, 1000);//发送进入DFU指令
                            DFU.DFU_DEV.Close();
                            CurTime = DateTime.Now;
                        }
                        else if (DFU.DFU_DEV.PRINTER_VID.ToLower().Contains(DFU.SupportVids[0]))//升级过程中
                        {
                            Console.WriteLine(">进入DFU模式");
                            Update_Status = Program.USB_Mode.DFU;
                            try
                            {
                                // IsAlive is false for the unstarted placeholder, so the first
                                // detection starts Update.
                                if (!DFU_Update.IsAlive)
                                { 
                                    DFU_Update = new Thread(new ThreadStart(Update));
                                    DFU_Update.Start();
                                }
                            }
                            catch (Exception EX)
                            {
                                Console.WriteLine(EX.ToString());
                            }
                        }
                    }
                    else
                    {
                        // After a finished run, the next attach only clears the flag, so it does
                        // not start another update.
                        Upgrate_Finished = false;
                    }
                }
            }
        }

        public static string App
        {
            get
            {
                return _app;
            }
            set
            {
                _app = value;
            }
        }

        public static string Ver
        {
            get
            {
                return _ver;
            }
            set
            {
                _ver = value;
            }
        }

        public static string Product_Model
        {
            get
            {
                return _Product_Model;
            }
            set
            {
                _Product_Model = value;
            }
        }

        public static bool Reboot
        {
            get
            {
                return _reboot;
            }
            set
            {
                _reboot = value;
            }
        }

        public static USB_Mode Update_Status
        {
            get
            {
                return _Update_Status;
            }
            set
            {
                _Update_Status = value;
            }
        }

        /// <summary>
        /// Returns {model, version} read from the image, or two empty strings. The field at offset
        /// 0x1c is turned into a table position by Updata helpers, and the fields at table+4 and
        /// table+8 give the positions of the two strings.
        /// </summary>
        public static string[] GetApp_Infor(string path)
        {
            string[] info = new string[] { "", "" };
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int) stream.Length);
            stream.Close();
            byte[] field = Updata.GetForFiledata(data, 0x1c);
            int tableAddr = Updata.GetAddrForbyte(field);
            // Each position must be above 0 and inside the file; otherwise the matching strings
            // stay empty.
            if ((tableAddr > 0) && (tableAddr < data.Length))
            {
                field = Updata.GetForFiledata(data, tableAddr + 4);
                int modelAddr = Updata.GetAddrForbyte(field);
                field = Updata.GetForFiledata(data, tableAddr + 8);
                int verAddr = Updata.GetAddrForbyte(field);
                if ((((modelAddr > 0) && (modelAddr < data.Length)) && (verAddr > 0)) && (verAddr < data.Length))
                {
                    info[0] = Updata.GetStringForFiledata(data, modelAddr);
                    info[1] = Updata.GetStringForFiledata(data, verAddr);
                }
            }
            return info;
        }

        /// <summary>
        /// Gives false only in NORMAL status once two or more seconds have passed since dt. Every
        /// other status gives true.
        /// </summary>
        public static bool GetTimeInfo(DateTime dt)
        {
            TimeSpan span = DateTime.Now - dt;
            if (Update_Status == USB_Mode.NORMAL)
            {
                if (span.TotalSeconds >= 2.0)
                {
                    return false;
                }
                return true;
            }
            return true;
        }

        private static void Main(string[] args)
        {
            string appPath = null;
            string fontPath = null;
            bool reboot = false;
            bool humanReadable = false;
            int selection = 0;
            Program program = new Program(); 
            DFU.ProgressChangeDele setCur = new DFU.ProgressChangeDele(CmdSreemOp);
            // Gives the notify handler a thread whose IsAlive it can test before any update has
            // started.
            program.DFU_Update = new System.Threading.Thread(new System.Threading.ThreadStart(program.idle));//占位线程
            if (args.Length != 0)
            {
                // Arguments are matched by case-sensitive suffix, so any argument ending in -r or
                // -p sets that flag. A later .PRTU or .bin argument replaces an earlier one.
                foreach (string arg in args)
                {
                    if (arg.EndsWith(".PRTU"))
                    {
                        appPath = arg;
                        // Model and version are read as soon as the image is named, so an
                        // unreadable path throws here.
                        string[] appInfo = GetApp_Infor(appPath);
                        Product_Model = appInfo[0];
                        Ver = appInfo[1];
                    }
                    if (arg.EndsWith(".bin"))
                    {
                        fontPath = arg;
                    }
                    if (arg.EndsWith("-r"))
                    {
                        reboot = true;
                    }
                    if (arg.EndsWith("-p"))
                    {
                        Update_Produce_flag = true;
                    }
                }
                // When no device with the first ID is present, a device with this VID and PID gets
                // the same five-byte command as in the notify handler, followed by two seconds of
                // waiting before the check below.
                if (!DFU.IsConnected(DFU.SupportVids[0]))
                {
                    UsbDevice_Printer printer = UsbDevice_Printer.GetPrinter("vid_09c5", "pid_0386");
                    if (printer != null)
                    {
                        printer.Open();
                        printer.Write(new byte[] { 0x10, 0xff, 0x12, 0xaa, 0xaa }, 1000);
                        printer.Close();
                        Thread.Sleep(2000);
                        Console.WriteLine("等待打印机连接");
                    }
                    else
                    {
                        Console.WriteLine("请连接打印机");
                    }
                }
                // Matches either supported ID and sets DFU_DEV for the uploads.
                if (DFU.IsConnected())
                {
                    if ((fontPath != null) || (appPath != null))
                    {
                        // Because humanReadable is always false and selection is always 0 here, both
                        // images are flashed whenever they are given, application first.
                        if ((appPath != null) && ((((selection == 1) || (selection == 3)) || !humanReadable)))
                        {
                            if (DFU.Upgrade(humanReadable, appPath, setCur, DFU.FlashSel.FlashSel_app, Update_Produce_flag) == 0)
                            {
                                setCur(humanReadable, -1, 100, 0, ">固件升级完成", "固件升级完成");
                                // A font image still to come needs the device in update mode.
                                if (reboot && (fontPath == null))
                                {
                                    DFU.Reboot();
                                }
                            }
                        }
                        if ((fontPath != null) && ((((selection == 2) || (selection == 3)) || !humanReadable)))
                        {
                            if (DFU.Upgrade(humanReadable, fontPath, setCur, DFU.FlashSel.FlashSel_font, Update_Produce_flag) == 0)
                            {
                                setCur(humanReadable, -1, 100, 0, ">字库升级完成", "字库升级完成");
                                if (reboot)
                                {
                                    DFU.Reboot();
                                }
                            }
                        }
                        if (humanReadable)
                        {
                            Console.ReadLine();
                        }
                    }
                    else
                    {
                        Console.WriteLine("请选择正确的升级文件");
                    }
                }
                else
                {
                    Console.WriteLine("请确认设备是否进入DFU模式");
                }
            }
            else
            {
                // Without arguments, the image is taken from the working directory and the program
                // then waits for device events.
                Get_UpdateFile(Directory.GetCurrentDirectory());
                if (App == null)
                {
                    Console.WriteLine("请选择正确的升级文件");
                    return;
                }
                // From here on, every USB change reaches _usbNotifier_OnDeviceNotify.
                IDeviceNotifier notifier = DeviceNotifier.OpenDeviceNotifier();
                notifier.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(program._usbNotifier_OnDeviceNotify);
                Console.WriteLine(">提示：1.本升级程序适用于QR-365系列");
                Console.WriteLine(">      2.程序版本：" + SoftwareVer);
                Console.WriteLine("       3.最新固件版本：" + Ver + "\r\n");
                Console.WriteLine(">侦测设备中...");
                // The loop never exits. DoEvents processes pending window messages on this thread
                // between calls.
                while (true) {
                    System.Windows.Forms.Application.DoEvents();
                    GetTimeInfo(CurTime);
                }
                
            }
        }

        /// <summary>
        /// Picks the first *.PRTU file in the directory and stores only its file name, which is
        /// resolved against the current directory. With no file present, App stays null.
        /// </summary>
        private static void Get_UpdateFile(string Fpath)
        {
            string fileName = "";
            string[] files = Directory.GetFiles(Fpath, "*.PRTU");
            foreach (string file in files)
            {
                fileName = Path.GetFileName(file);
                break;
            }
            if (files.Length != 0)
            {
                Reboot = true;
                App = fileName;
                // GetApp_Infor reads and parses the file once for each field.
                Ver = GetApp_Infor(App)[1];
                Product_Model = GetApp_Infor(App)[0];
            }
        }
        /// <summary>
        /// Set by the notify handler and Update: NORMAL after the fixed command is sent, DFU when
        /// an update-mode device appears, UPDATE_COMPLETE after a successful Update, and
        /// DISCONNECTED on the next event while connected.
        /// </summary>
        public enum USB_Mode
        {
            DISCONNECTED = 0,
            NORMAL = 1,
            DFU = 2,
            UPDATE_COMPLETE = 3
        }
    }
}
