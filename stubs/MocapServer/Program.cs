// Stand-in for the motion-capture device's server. It is not the device: it is a plain peer that
// speaks the device's UDP packets on 127.0.0.1, so that ZenvoNex.DataRead can run without hardware.
//
// Usage: mono MocapServer.exe <port> <data file>
//
// Packets, both ways: 0xFA, 0x00, length (bytes 2-3, big-endian: the packet's length less 6),
// source (byte 4: 1 body, 2 hands), type 3 (byte 5), command (byte 6), payload, 0xFB, and the sum
// of all the bytes before it in one byte.
//   0xA0 connect:    answered with the initial pose of the source, its payload coded with the
//                    protocol's XOR
//   0xA2 data:       motion frames go to that client one after another at each frame's frequency,
//                    looping over the file's frames
//   0xA1 disconnect: the frames to that client stop
// It prints one line for each command it receives.
//
// Data file, plain text, one item a line, '#' begins a comment line, numbers with a '.':
//   source body|hands
//   pose x y z                       a node of the initial pose in metres, geo space: 23 lines for
//                                    the body; 40 for the hands, the right hand's 20 then the left's
//   part update battery frequency [zupt]
//                                    a body frame is one part (zupt 0-9); a hands frame is two, the
//                                    right hand then the left. A part with update 1 is followed by
//                                    its nodes; a hand with update 0 has none and goes without data
//   node state qw qx qy qz x y z     a node's sensor state (0-4), quaternion and position in metres
// The server numbers the frames it sends, 0 to 255 and round again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MocapServer
{
    public class Part
    {
        public bool update;
        public double battery;
        public int frequency;
        public int zupt;
        public List<double[]> nodes = new List<double[]>();
    }

    public class Server
    {
        public byte source;
        public List<double[]> pose = new List<double[]>();
        public List<List<Part>> frames = new List<List<Part>>();
        private UdpClient udp;
        private volatile bool stopped;
        private readonly HashSet<IPEndPoint> streaming = new HashSet<IPEndPoint>();

        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: MocapServer.exe <port> <data file>");
                return;
            }
            Server server = Load(args[1]);
            int port = server.Start(int.Parse(args[0]));
            Console.WriteLine("listening on 127.0.0.1:{0}, {1} frames", port, server.frames.Count);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Load(string path)
        {
            Server server = new Server();
            List<Part> parts = new List<Part>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                {
                    continue;
                }
                if (f[0] == "source")
                {
                    server.source = (byte)(f[1] == "body" ? 1 : 2);
                    continue;
                }
                double[] v = f.Skip(1).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (f[0] == "pose")
                {
                    server.pose.Add(v);
                }
                else if (f[0] == "part")
                {
                    parts.Add(new Part { update = v[0] != 0, battery = v[1], frequency = (int)v[2], zupt = v.Length > 3 ? (int)v[3] : 0 });
                }
                else if (f[0] == "node")
                {
                    parts[parts.Count - 1].nodes.Add(v);
                }
                else
                {
                    throw new InvalidDataException("unknown line: " + line);
                }
            }
            int perFrame = server.source == 1 ? 1 : 2;
            for (int i = 0; i + perFrame <= parts.Count; i += perFrame)
            {
                server.frames.Add(parts.GetRange(i, perFrame));
            }
            if (server.pose.Count != (server.source == 1 ? 23 : 40) || server.frames.Count == 0)
            {
                throw new InvalidDataException(path + ": a source, its whole initial pose and a frame are needed");
            }
            return server;
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0: one the system picks) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Receive) { IsBackground = true }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        public void Stop()
        {
            stopped = true;
            udp.Close();
        }

        void Receive()
        {
            while (!stopped)
            {
                IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                byte[] bytes;
                try
                {
                    bytes = udp.Receive(ref client);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    continue;
                }
                if (bytes.Length < 9 || bytes[0] != 0xFA)
                {
                    Console.WriteLine("{0}: not a packet ({1} bytes)", client, bytes.Length);
                    continue;
                }
                byte command = bytes[6];
                Console.WriteLine("{0}: command 0x{1:X2}, source {2}", client, command, bytes[4]);
                if (bytes[4] != source)
                {
                    continue;
                }
                if (command == 0xA0)
                {
                    Send(client, InitialPosePacket(source, pose));
                }
                else if (command == 0xA2)
                {
                    lock (streaming)
                    {
                        if (!streaming.Add(client))
                        {
                            continue;
                        }
                    }
                    new Thread(() => Stream(client)) { IsBackground = true }.Start();
                }
                else if (command == 0xA1)
                {
                    lock (streaming)
                    {
                        streaming.Remove(client);
                    }
                }
            }
        }

        void Stream(IPEndPoint client)
        {
            byte number = 0;
            for (int i = 0; ; i = (i + 1) % frames.Count)
            {
                lock (streaming)
                {
                    if (stopped || !streaming.Contains(client))
                    {
                        return;
                    }
                }
                Send(client, FramePacket(source, number++, frames[i]));
                Thread.Sleep(1000 / Math.Max(1, frames[i][0].frequency));
            }
        }

        void Send(IPEndPoint client, byte[] packet)
        {
            try
            {
                udp.Send(packet, packet.Length, client);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        public static byte[] Packet(byte source, byte command, byte[] payload)
        {
            byte[] bytes = new byte[payload.Length + 9];
            bytes[0] = 0xFA;
            bytes[2] = (byte)((payload.Length + 3) >> 8);
            bytes[3] = (byte)(payload.Length + 3);
            bytes[4] = source;
            bytes[5] = 3;
            bytes[6] = command;
            payload.CopyTo(bytes, 7);
            bytes[bytes.Length - 2] = 0xFB;
            for (int i = 0; i < bytes.Length - 1; i++)
            {
                bytes[bytes.Length - 1] += bytes[i];
            }
            return bytes;
        }

        public static byte[] InitialPosePacket(byte source, List<double[]> pose)
        {
            List<byte> payload = new List<byte>();
            foreach (double[] node in pose)
            {
                AddShorts(payload, node, 0, 3, 1000);
            }
            int dataLen = payload.Count;
            for (int i = 7; i < dataLen + 7; i++)
            {
                payload[i - 7] ^= (byte)(4 * i * i + 9 * i + dataLen);
            }
            return Packet(source, 0xA0, payload.ToArray());
        }

        public static byte[] FramePacket(byte source, byte number, List<Part> frame)
        {
            List<byte> payload = new List<byte>();
            for (int h = 0; h < frame.Count; h++)
            {
                Part part = frame[h];
                if (source == 2)
                {
                    // Each hand begins with its own number, 1 for the right and 2 for the left.
                    payload.Add((byte)(h + 1));
                }
                payload.Add((byte)(part.update ? 1 : 0));
                if (part.nodes.Count == 0)
                {
                    continue;
                }
                payload.Add(number);
                payload.Add((byte)Math.Round(part.battery * 100));
                payload.Add((byte)part.frequency);
                payload.AddRange(part.nodes.Select(n => (byte)n[0]));
                part.nodes.ForEach(n => AddShorts(payload, n, 1, 4, 10000));
                part.nodes.ForEach(n => AddShorts(payload, n, 5, 3, 1000));
                if (source == 1)
                {
                    payload.Add((byte)part.zupt);
                }
            }
            return Packet(source, 0xA2, payload.ToArray());
        }

        static void AddShorts(List<byte> payload, double[] values, int from, int count, double scale)
        {
            for (int i = from; i < from + count; i++)
            {
                short s = (short)Math.Round(values[i] * scale);
                payload.Add((byte)(s >> 8));
                payload.Add((byte)s);
            }
        }
    }
}
