// Stand-in for the LibUsbDotNet library, which NuGet does not serve here, on machines that have no
// USB bus. Its bus is loopback TCP on the port named by the environment variable USB_BUS_PORT
// (default 50365), where stubs/Printer listens. On each connection the device first sends its VID
// and PID (2 bytes each, big-endian); after that every bulk transfer, either way, is a 2-byte
// big-endian length and its bytes. Only the members that the program calls are here.
namespace LibUsbDotNet
{
    using LibUsbDotNet.Main;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;

    public class UsbDevice
    {
        private readonly Socket socket;

        internal UsbDevice(Socket socket)
        {
            this.socket = socket;
        }

        /// <summary>
        /// Connects to the bus and reads the device's VID and PID; a refused connection means no
        /// device.
        /// </summary>
        public static List<UsbRegistry> AllDevices
        {
            get
            {
                List<UsbRegistry> list = new List<UsbRegistry>();
                int vid;
                int pid;
                Socket socket = Connect(out vid, out pid);
                if (socket != null)
                {
                    socket.Close();
                    list.Add(new UsbRegistry(vid, pid));
                }
                return list;
            }
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(socket);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(socket);
        }

        public bool Close()
        {
            socket.Close();
            return true;
        }

        internal static Socket Connect(out int vid, out int pid)
        {
            vid = 0;
            pid = 0;
            string port = Environment.GetEnvironmentVariable("USB_BUS_PORT");
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            byte[] head = new byte[4];
            try
            {
                socket.Connect(IPAddress.Loopback, port == null ? 50365 : int.Parse(port));
                if (socket.Poll(1000000, SelectMode.SelectRead) && Fill(socket, head))
                {
                    vid = (head[0] << 8) | head[1];
                    pid = (head[2] << 8) | head[3];
                    return socket;
                }
            }
            catch (SocketException)
            {
            }
            socket.Close();
            return null;
        }

        /// <summary>
        /// Receives exactly buffer.Length bytes; false when the device closes the connection first.
        /// </summary>
        internal static bool Fill(Socket socket, byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                int n = socket.Receive(buffer, got, buffer.Length - got, SocketFlags.None);
                if (n == 0)
                {
                    return false;
                }
                got += n;
            }
            return true;
        }
    }

    public abstract class UsbEndpointBase
    {
        protected readonly Socket socket;

        internal UsbEndpointBase(Socket socket)
        {
            this.socket = socket;
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(Socket socket) : base(socket)
        {
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            byte[] transfer = new byte[buffer.Length + 2];
            transfer[0] = (byte)(buffer.Length >> 8);
            transfer[1] = (byte)buffer.Length;
            Array.Copy(buffer, 0, transfer, 2, buffer.Length);
            try
            {
                socket.SendTimeout = timeout;
                socket.Send(transfer);
            }
            catch (Exception)
            {
                // A closed socket throws ObjectDisposedException, a lost device SocketException.
                return ErrorCode.IoSyncFailed;
            }
            transferLength = buffer.Length;
            return ErrorCode.None;
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(Socket socket) : base(socket)
        {
        }

        /// <summary>
        /// Receives one transfer, cut to the buffer's length; nothing within the timeout gives no
        /// bytes.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            byte[] head = new byte[2];
            try
            {
                if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
                {
                    return ErrorCode.IoTimedOut;
                }
                if (!UsbDevice.Fill(socket, head))
                {
                    return ErrorCode.IoSyncFailed;
                }
                byte[] data = new byte[(head[0] << 8) | head[1]];
                if (!UsbDevice.Fill(socket, data))
                {
                    return ErrorCode.IoSyncFailed;
                }
                transferLength = Math.Min(data.Length, buffer.Length);
                Array.Copy(data, buffer, transferLength);
            }
            catch (Exception)
            {
                return ErrorCode.IoSyncFailed;
            }
            return ErrorCode.None;
        }
    }
}

namespace LibUsbDotNet.Main
{
    using System.Net.Sockets;

    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
        IoSyncFailed
    }

    public enum WriteEndpointID
    {
        Ep01 = 0x01
    }

    public enum ReadEndpointID
    {
        Ep01 = 0x81
    }

    public class UsbRegistry
    {
        internal UsbRegistry(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; private set; }

        public int Pid { get; private set; }

        /// <summary>
        /// Fails when the device on the bus is no longer the one that was listed.
        /// </summary>
        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = null;
            int vid;
            int pid;
            Socket socket = UsbDevice.Connect(out vid, out pid);
            if (socket == null)
            {
                return false;
            }
            if ((vid != Vid) || (pid != Pid))
            {
                socket.Close();
                return false;
            }
            usbDevice = new UsbDevice(socket);
            return true;
        }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    using LibUsbDotNet.Main;
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    public class DeviceNotifyEventArgs : EventArgs
    {
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new PollingDeviceNotifier();
        }
    }

    /// <summary>
    /// Looks at the device list every 250 ms on a Windows Forms timer, so that its events arrive
    /// through the message loop, and raises one event for each device that came or went.
    /// </summary>
    internal class PollingDeviceNotifier : IDeviceNotifier
    {
        private readonly Timer timer = new Timer();
        private List<string> seen = Look();

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public PollingDeviceNotifier()
        {
            timer.Interval = 250;
            timer.Tick += new EventHandler(Tick);
            timer.Start();
        }

        private static List<string> Look()
        {
            List<string> names = new List<string>();
            foreach (UsbRegistry registry in UsbDevice.AllDevices)
            {
                names.Add(registry.Vid + ":" + registry.Pid);
            }
            return names;
        }

        private void Tick(object sender, EventArgs e)
        {
            List<string> now = Look();
            foreach (string name in seen)
            {
                if (!now.Contains(name))
                {
                    OnDeviceNotify(this, new DeviceNotifyEventArgs());
                }
            }
            foreach (string name in now)
            {
                if (!seen.Contains(name))
                {
                    OnDeviceNotify(this, new DeviceNotifyEventArgs());
                }
            }
            seen = now;
        }
    }
}
