/*
 * End-to-end tests that start stubs/Printer and DFU_Program under mono, or run Program.Main
 * in-process, all on a loopback bus whose port is chosen per test. FreePort sets USB_BUS_PORT,
 * which both in-process USB calls and child processes read. Child processes get it because
 * Process.Start copies this process's environment. Until polls for a condition, so tests wait on
 * device or console output instead of fixed delays. Parallel runs are disabled because tests share
 * that variable, Console.Out and the current directory.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DFU_Program.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// A program of the build run under mono, its output gathered as it comes.
    /// </summary>
    internal sealed class Child : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Child(string exe, string args, string dir)
        {
            // The child finds the bus port only through the USB_BUS_PORT it inherits here, so
            // FreePort must run before any Child is built.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(JobTests.Bin, exe) + " " + args);
            info.UseShellExecute = false;
            info.WorkingDirectory = dir;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            // UTF-8 on both sides keeps the Chinese lines of DFU_Program readable when tests
            // compare them.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            process = Process.Start(info);
            // Lines come in on a pool thread while tests read Output, hence the lock on both
            // sides.
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public void WaitFor(string text, int times = 1)
        {
            JobTests.Until(() => JobTests.Count(Output, text) >= times);
        }

        public void Dispose()
        {
            // Only kills the process and does not wait for it to end; the next test moves to a
            // fresh port, so a dying child does not get in its way.
            process.Kill();
        }
    }

    public class JobTests
    {
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Sample = Path.Combine(Bin, "..", "..", "..", "..", "sample", "QR-365.PRTU");

        internal static void Until(Func<bool> done)
        {
            // Up to 200 checks 100 ms apart, about 20 seconds, before the assertion fails the
            // test.
            for (int i = 0; !done(); i++)
            {
                Assert.True(i < 200, "timed out");
                Thread.Sleep(100);
            }
        }

        internal static int Count(string text, string part)
        {
            // Counts non-overlapping matches: "a,b,a" split on "a" gives 3 parts, so 2; text
            // without the part gives 1 part, so 0.
            return text.Split(new string[] { part }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>
        /// Points the bus at a free loopback port of this test's own and returns it.
        /// </summary>
        internal static TcpListener FreePort()
        {
            // Port 0 lets the system pick an unused port; callers that start a printer stop the
            // listener at once so Printer.exe can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("USB_BUS_PORT", ((IPEndPoint) listener.LocalEndpoint).Port.ToString());
            return listener;
        }

        /// <summary>
        /// Starts stubs/Printer in normal mode with the given model and version.
        /// </summary>
        internal static Child Printer(string args = "")
        {
            FreePort().Stop();
            Child printer = new Child("Printer.exe", args, Bin);
            // The printer comes up in normal mode as 09c5, so this returns only once it listens
            // and answers.
            Until(() => DFU.IsConnected("09c5"));
            return printer;
        }

        internal static void EnterUpdate()
        {
            Until(() => DFU.IsConnected("09c5"));
            UsbDevice_Printer printer = UsbDevice_Printer.GetPrinter("vid_09c5", "pid_0386");
            printer.Open();
            // This is the frame that makes stubs/Printer re-enumerate as 09e2 after a second off
            // the bus.
            printer.Write(new byte[] { 0x10, 0xff, 0x12, 0xaa, 0xaa }, 1000);
            printer.Close();
            Until(() => DFU.IsConnected("09e2"));
        }

        internal static string Capture(Action action)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        internal static string RunMain(params string[] args)
        {
            // Main is not public, so it is reached by reflection; an exception inside it arrives
            // wrapped in TargetInvocationException.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return Capture(() => main.Invoke(null, new object[] { args }));
        }

        /// <summary>
        /// The sample image with another model and version written over its own.
        /// </summary>
        internal static string Image(string model, string version)
        {
            byte[] data = File.ReadAllBytes(Sample);
            // Zeroes the 32 bytes from 0x120, so the model at 0x120 and the version at 0x130 stay
            // zero-terminated even when shorter than the sample's.
            Array.Clear(data, 0x120, 0x20);
            Encoding.ASCII.GetBytes(model).CopyTo(data, 0x120);
            Encoding.ASCII.GetBytes(version).CopyTo(data, 0x130);
            string path = Path.Combine(Path.GetTempPath(), model + version + ".PRTU");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void FlashesApplicationImage()
        {
            using (Child printer = Printer())
            {
                EnterUpdate();
                string output = RunMain(Sample);
                Assert.Contains("100#正在写固件数据", output);
                Assert.EndsWith("100#固件升级完成", output.Trim());
                // The erased range is 0x3E8 = 1000 bytes long, the size of the sample image.
                printer.WaitFor("flash 0 erased: 0x08078000-0x080783E8");
            }
        }

        [Fact]
        public void FlashesFontDataAfterApplication()
        {
            string font = Path.Combine(Path.GetTempPath(), "font.bin");
            // 700 zero bytes go as three packets of 256, 256 and 188, and the printer logs the
            // font range 0x000002BC long from address 0.
            File.WriteAllBytes(font, new byte[700]);
            using (Child printer = Printer())
            {
                EnterUpdate();
                string output = RunMain(font, Sample);
                Assert.True(output.IndexOf("100#固件升级完成") < output.IndexOf("100#字库升级完成"));
                printer.WaitFor("flash 1 erased: 0x00000000-0x000002BC");
            }
        }

        [Fact]
        public void RebootsAfterFlashWhenAsked()
        {
            using (Child printer = Printer())
            {
                EnterUpdate();
                string font = Path.Combine(Path.GetTempPath(), "font.bin");
                File.WriteAllBytes(font, new byte[700]);
                // The -r flag is what makes the printer log its reboot back to normal mode once
                // both images are written.
                Assert.EndsWith("100#字库升级完成", RunMain(Sample, font, "-r").Trim());
                printer.WaitFor("rebooting into normal mode");
            }
        }

        [Fact]
        public void SwitchesNormalPrinterIntoUpdateMode()
        {
            using (Child printer = Printer())
            {
                // The printer starts in normal mode and no EnterUpdate is called, so Main itself
                // has to switch it before flashing.
                string output = RunMain(Sample);
                Assert.StartsWith("等待打印机连接", output);
                Assert.EndsWith("100#固件升级完成", output.Trim());
            }
            // Moves the bus to a port nobody listens on, so Main finds no device at all.
            FreePort().Stop();
            Assert.Equal("请连接打印机\n请确认设备是否进入DFU模式", RunMain(Sample).Trim().Replace("\r", ""));
        }

        [Fact]
        public void AsksForUpdateFileWhenNoneGiven()
        {
            using (Child printer = Printer())
            {
                EnterUpdate();
                Assert.Equal("请选择正确的升级文件", RunMain("-r").Trim());
            }
        }

        [Fact]
        public void ModelRuleRefusesOtherModelsButCrossesQr365AndQr386C()
        {
            using (Child printer = Printer("QR-386C"))
            {
                EnterUpdate();
                // A QR-386C device takes the QR-365 sample, while the QR-999 image below must be
                // refused with nothing flashed.
                Assert.EndsWith("100#固件升级完成", RunMain(Sample).Trim());
                string output = RunMain(Image("QR-999", "V1.0.7"));
                Assert.Contains("设备型号不匹配", output);
                Assert.DoesNotContain("升级完成", output);
            }
        }

        [Fact]
        public void PexDeviceTakesOnlyPexImages()
        {
            using (Child printer = Printer("QR-365 V2.0PEX"))
            {
                EnterUpdate();
                Assert.Contains("设备型号不匹配", RunMain(Sample));
                // EnterUpdate first waits for 09c5, so this needs the refused run to have sent the
                // printer back to normal mode.
                EnterUpdate();
                Assert.EndsWith("100#固件升级完成", RunMain(Image("QR-365", "V2.1PEX")).Trim());
            }
        }

        /// <summary>
        /// A device on the bus that answers every command with status 0, but the erase with
        /// eraseStatus, the verify with a checksum of 0 and the command garbled with three bytes
        /// that are no frame; it goes away when sent the command gone. It serves until the
        /// listener stops.
        /// </summary>
        private static void FakeDevice(TcpListener listener, byte eraseStatus, byte garbled, byte gone)
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    BinaryReader reader = new BinaryReader(new NetworkStream(socket));
                    socket.Send(new byte[] { 0x09, 0xe2, 0x03, 0x86 });
                    byte[] head;
                    while ((head = reader.ReadBytes(2)).Length == 2)
                    {
                        // Reads the whole transfer but keeps only byte 6, the command type in the
                        // frame.
                        byte type = reader.ReadBytes((head[0] << 8) | head[1])[6];
                        if (type == gone)
                        {
                            socket.Close();
                            break;
                        }
                        // The reply's first parameter byte is the status; the four zero bytes
                        // after it are also the checksum that a verify reads.
                        byte[] reply = Protocol.Package(type, new byte[] { type == 3 ? eraseStatus : (byte) 0, 0, 0, 0, 0 });
                        if (type == garbled)
                        {
                            reply = new byte[] { 1, 2, 3 };
                        }
                        // The length goes out with a zero high byte, so the replies used here must
                        // stay under 256 bytes.
                        socket.Send(new byte[] { 0, (byte) reply.Length });
                        socket.Send(reply);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void DeviceStatusAndFailedVerifyFailTheUpdate()
        {
            // Erase status, garbled command, command the device goes away on, the last line shown.
            object[][] cases = new object[][]
            {
                new object[] { 0, 0, 0, " 校验失败0001E78D 00000000" },
                new object[] { 5, 0, 0, " 升级控制命令失败03 升级内容超过规定范围" },
                new object[] { 0, 2, 0, "查询设备参数失败00 未定义错误代码" },
                new object[] { 0, 4, 0, " 升级中失败00 未定义错误代码" },
                new object[] { 0, 0, 2, ">查询设备参数:" }
            };
            foreach (object[] c in cases)
            {
                TcpListener listener = FreePort();
                Thread device = new Thread(() => FakeDevice(listener, Convert.ToByte(c[0]), Convert.ToByte(c[1]), Convert.ToByte(c[2])));
                // A background thread does not keep the test process alive if FakeDevice is still
                // blocked when the test ends.
                device.IsBackground = true;
                device.Start();
                int result = 0;
                Assert.True(DFU.IsConnected());
                string output = Capture(() => result = DFU.Upgrade(true, Sample, Program.CmdSreemOp, DFU.FlashSel.FlashSel_font, false));
                // Stopping the listener makes AcceptSocket throw, which ends FakeDevice before the
                // next case takes a new port.
                listener.Stop();
                Assert.Equal(-1, result);
                Assert.DoesNotContain("升级完成", output);
                Assert.EndsWith((string) c[3], output.TrimEnd());
            }
        }

        [Fact]
        public void WatchModeFlashesThePrinterPluggedIn()
        {
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
            try
            {
                // In an empty directory and with no arguments, Main finds no update file and only
                // asks for one.
                Assert.Equal("请选择正确的升级文件", RunMain().Trim());
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            string dir = Path.Combine(Path.GetTempPath(), "watch");
            Directory.CreateDirectory(dir);
            File.Copy(Sample, Path.Combine(dir, "QR-365.PRTU"), true);
            FreePort().Stop();
            // Started with no arguments in a directory that holds the sample, the program reports
            // the newest version there and waits for a printer.
            using (Child program = new Child("DFU_Program.exe", "", dir))
            {
                program.WaitFor("侦测设备中");
                Assert.Contains("最新固件版本：V1.0.7", program.Output);
                using (Child printer = new Child("Printer.exe", "", dir))
                {
                    program.WaitFor("100%");
                    program.WaitFor(">固件升级完成");
                    // The printer prints its normal-mode line at start and again after the update
                    // reboots it, hence two.
                    printer.WaitFor("normal mode: 09c5", 2);
                    // Leaves time for the one-second gap and a 250 ms poll, so any extra
                    // disconnect or mode switch would show in the counts below.
                    Thread.Sleep(1500);
                    Assert.Equal(2, Count(program.Output, "设备已断开连接"));
                    // A single switch shows the program leaves the rebooted printer alone instead
                    // of flashing it again.
                    Assert.Equal(1, Count(printer.Output, "leaving normal mode"));
                }
            }
        }

        [Fact]
        public void ReadsModelAndVersionOfImage()
        {
            Assert.Equal(new string[] { "QR-365", "V1.0.7" }, Program.GetApp_Infor(Sample));
            byte[] data = File.ReadAllBytes(Sample);
            // Changes the high byte of the little-endian word at 0x1c, and GetApp_Infor must then
            // return two empty strings.
            data[0x1d] = 0x10;
            string path = Path.Combine(Path.GetTempPath(), "outside.PRTU");
            File.WriteAllBytes(path, data);
            Assert.Equal(new string[] { "", "" }, Program.GetApp_Infor(path));
        }
    }
}
