namespace DFU_Program
{
    using LibUsbDotNet;
    using LibUsbDotNet.Main;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One USB device and its bulk pipes. PRINTER_VID names it as "vid_09e2&amp;pid_0386", in
    /// lower-case hex, which is how the callers match it.
    /// </summary>
    internal class UsbDevice_Printer
    {
        public string PRINTER_VID;
        private UsbRegistry registry;
        private UsbDevice device;
        private UsbEndpointWriter writer;
        private UsbEndpointReader reader;

        public UsbDevice_Printer(UsbRegistry registry)
        {
            this.registry = registry;
            PRINTER_VID = string.Format("vid_{0:x4}&pid_{1:x4}", registry.Vid, registry.Pid);
        }

        public static List<UsbDevice_Printer> GetPrinterList()
        {
            List<UsbDevice_Printer> list = new List<UsbDevice_Printer>();
            foreach (UsbRegistry registry in UsbDevice.AllDevices)
            {
                list.Add(new UsbDevice_Printer(registry));
            }
            return list;
        }

        /// <summary>
        /// Returns the first device whose name holds both parts, or null when there is none.
        /// </summary>
        public static UsbDevice_Printer GetPrinter(string vid, string pid)
        {
            foreach (UsbDevice_Printer printer in GetPrinterList())
            {
                if (printer.PRINTER_VID.Contains(vid) && printer.PRINTER_VID.Contains(pid))
                {
                    return printer;
                }
            }
            return null;
        }

        /// <summary>
        /// A device left open by an earlier call is closed first.
        /// </summary>
        public bool Open()
        {
            Close();
            if (!registry.Open(out device))
            {
                return false;
            }
            writer = device.OpenEndpointWriter(WriteEndpointID.Ep01);
            reader = device.OpenEndpointReader(ReadEndpointID.Ep01);
            return true;
        }

        public void Close()
        {
            if (device != null)
            {
                device.Close();
                device = null;
            }
        }

        public bool Write(byte[] data, int timeout)
        {
            int length;
            return writer.Write(data, timeout, out length) == ErrorCode.None;
        }

        /// <summary>
        /// Receives at most length bytes and leaves buffer holding just what arrived, so that its
        /// length is the reply's length; nothing arrived gives an empty array.
        /// </summary>
        public bool Read(ref byte[] buffer, int length, int timeout)
        {
            byte[] data = new byte[length];
            int got;
            ErrorCode result = reader.Read(data, timeout, out got);
            Array.Resize(ref data, got);
            buffer = data;
            return result == ErrorCode.None;
        }
    }
}
