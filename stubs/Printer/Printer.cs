// Stand-in for a QR-365 series printer on USB, which cannot be plugged into these machines. It is a
// device on the loopback bus of stubs/LibUsbDotNet (the port in USB_BUS_PORT, default 50365): in
// normal mode it is 09c5/0386 until it receives 10 ff 12 aa aa; in update mode it is 09e2/0386 and
// answers the frames of src/Protocol.cs until command 7 sends it back. Each change of mode takes it
// off the bus for a second. Usage: mono Printer.exe [model, default QR-365] [version, default V1.0.0]
namespace Printer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    internal class Program
    {
        private static string model = "QR-365";
        private static string version = "V1.0.0";
        private static bool updateMode = false;
        private static TcpListener listener;
        private static readonly List<Socket> connections = new List<Socket>();
        // Flash per selector: where the erased range starts, its bytes, how many are written and
        // the index of the next packet.
        private static readonly uint[] flashStart = new uint[256];
        private static readonly byte[][] flash = new byte[256][];
        private static readonly int[] written = new int[256];
        private static readonly uint[] nextPacket = new uint[256];

        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                model = args[0];
            }
            if (args.Length > 1)
            {
                version = args[1];
            }
            string port = Environment.GetEnvironmentVariable("USB_BUS_PORT");
            while (true)
            {
                TcpListener current = new TcpListener(IPAddress.Loopback, port == null ? 50365 : int.Parse(port));
                current.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                current.Start();
                listener = current;
                Console.WriteLine(updateMode ? "update mode: 09e2/0386" : "normal mode: 09c5/0386, " + model + " " + version);
                try
                {
                    while (true)
                    {
                        Socket socket = current.AcceptSocket();
                        // The mode is taken under the lock, so that no connection of the old mode
                        // outlives Reenumerate and none is answered in the new one before the gap.
                        lock (connections)
                        {
                            if (listener != current)
                            {
                                socket.Close();
                                break;
                            }
                            bool update = updateMode;
                            connections.Add(socket);
                            new Thread(() => Serve(socket, update)).Start();
                        }
                    }
                }
                catch (Exception)
                {
                    // Reenumerate stopped the listener: the device is off the bus.
                }
                Thread.Sleep(1000);
            }
        }

        private static void Reenumerate(bool toUpdate)
        {
            lock (connections)
            {
                Console.WriteLine(toUpdate ? "leaving normal mode" : "rebooting into normal mode");
                updateMode = toUpdate;
                listener.Stop();
                listener = null;
                foreach (Socket socket in connections)
                {
                    socket.Close();
                }
                connections.Clear();
            }
        }

        private static void Serve(Socket socket, bool update)
        {
            try
            {
                socket.Send(new byte[] { 0x09, (byte) (update ? 0xe2 : 0xc5), 0x03, 0x86 });
                BinaryReader reader = new BinaryReader(new NetworkStream(socket));
                while (true)
                {
                    byte[] head = reader.ReadBytes(2);
                    if (head.Length < 2)
                    {
                        break;
                    }
                    byte[] transfer = reader.ReadBytes((head[0] << 8) | head[1]);
                    if (!update)
                    {
                        if (BitConverter.ToString(transfer) == "10-FF-12-AA-AA")
                        {
                            Reenumerate(true);
                        }
                        continue;
                    }
                    byte[] reply;
                    lock (flash)
                    {
                        reply = Answer(transfer);
                    }
                    if (reply != null)
                    {
                        socket.Send(new byte[] { (byte) (reply.Length >> 8), (byte) reply.Length });
                        socket.Send(reply);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed by the host or by Reenumerate.
            }
            socket.Close();
            lock (connections)
            {
                connections.Remove(socket);
            }
        }

        /// <summary>
        /// Frame: 1b 10, 2-byte inner length, 00 00, the inner block (type, 00 00 01, 2-byte
        /// parameter length, parameters) and the low byte of the sum of all bytes before it.
        /// Returns the reply frame, or null where the device answers nothing.
        /// </summary>
        private static byte[] Answer(byte[] f)
        {
            byte sum = 0;
            for (int i = 0; i < f.Length - 1; i++)
            {
                sum += f[i];
            }
            if ((f.Length < 13) || (f[0] != 0x1b) || (f[1] != 0x10) || (sum != f[f.Length - 1])
                || (((f[10] << 8) | f[11]) != f.Length - 13))
            {
                Console.WriteLine("bad frame of " + f.Length + " bytes");
                return Reply(f.Length > 6 ? f[6] : (byte) 0, 2, new byte[0]);
            }
            byte type = f[6];
            byte[] p = new byte[f.Length - 13];
            Array.Copy(f, 12, p, 0, p.Length);
            switch (type)
            {
                case 2:
                    Console.WriteLine("query answered: AN:" + model + ",SV:" + version);
                    return Reply(type, 0, Encoding.ASCII.GetBytes("AN:" + model + ",SV:" + version));

                case 3:
                    flashStart[p[0]] = BigEndian(p, 1);
                    flash[p[0]] = new byte[BigEndian(p, 5) - flashStart[p[0]]];
                    written[p[0]] = 0;
                    nextPacket[p[0]] = 0;
                    Console.WriteLine("flash " + p[0] + " erased: 0x" + flashStart[p[0]].ToString("X8") + "-0x" + BigEndian(p, 5).ToString("X8"));
                    return Reply(type, 0, new byte[0]);

                case 4:
                    int length = (p[5] << 8) | p[6];
                    if (BigEndian(p, 1) != nextPacket[p[0]])
                    {
                        return Reply(type, 7, new byte[0]);
                    }
                    if ((flash[p[0]] == null) || (written[p[0]] + length > flash[p[0]].Length))
                    {
                        return Reply(type, 5, new byte[0]);
                    }
                    Array.Copy(p, 7, flash[p[0]], written[p[0]], length);
                    written[p[0]] += length;
                    nextPacket[p[0]]++;
                    Console.WriteLine("packet " + (nextPacket[p[0]] - 1) + ": " + length + " bytes stored, " + written[p[0]] + " in all");
                    return Reply(type, 0, new byte[0]);

                case 6:
                    uint check = 0;
                    for (uint addr = BigEndian(p, 1); addr < BigEndian(p, 5); addr++)
                    {
                        long at = (long) addr - flashStart[p[0]];
                        bool held = (flash[p[0]] != null) && (at >= 0) && (at < written[p[0]]);
                        check += held ? flash[p[0]][at] : (uint) 0xff;
                    }
                    Console.WriteLine("checksum sent: " + check.ToString("X8"));
                    return Reply(type, 0, new byte[] { (byte) (check >> 24), (byte) (check >> 16), (byte) (check >> 8), (byte) check });

                case 7:
                    Reenumerate(false);
                    return null;

                default:
                    return Reply(type, 1, new byte[0]);
            }
        }

        private static byte[] Reply(byte type, byte status, byte[] data)
        {
            byte[] f = new byte[14 + data.Length];
            f[0] = 0x1b;
            f[1] = 0x10;
            f[2] = (byte) ((7 + data.Length) >> 8);
            f[3] = (byte) (7 + data.Length);
            f[6] = type;
            f[9] = 1;
            f[10] = (byte) ((1 + data.Length) >> 8);
            f[11] = (byte) (1 + data.Length);
            f[12] = status;
            data.CopyTo(f, 13);
            for (int i = 0; i < f.Length - 1; i++)
            {
                f[f.Length - 1] += f[i];
            }
            return f;
        }

        private static uint BigEndian(byte[] b, int i)
        {
            return ((uint) b[i] << 24) | ((uint) b[i + 1] << 16) | ((uint) b[i + 2] << 8) | b[i + 3];
        }
    }
}
