/*
 * These tests drive DataRead through its public calls against either a Server loaded from a text
 * file and started on a free port, or a UdpClient the test answers itself through Session. Session
 * runs the handshake first: Connect, expect a packet whose command byte is 0xA0, reply with the
 * initial pose, then expect 0xA2. Each Session test therefore starts connected with a known server
 * pose. Frames arrive asynchronously, so Motion polls GetMotionData until a condition holds. One
 * test reaches the non-public DataProcessing by reflection, and another runs this assembly's Main
 * in a child mono process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MocapServer;
using Xunit;
using ZenvoNex;

namespace Tests
{
    /// <summary>
    /// DataRead as its caller uses it, against the stand-in capture server or a UDP peer of the
    /// test's own, both on 127.0.0.1.
    /// </summary>
    public class DataReadTests
    {
        /// <summary>
        /// Loaded once and shared by the tests that use them. They are never started; only their
        /// pose and frames are used to build packets, and tests that need a running server load
        /// their own.
        /// </summary>
        private static readonly Server Body = Server.Load("body.txt");
        private static readonly Server Hands = Server.Load("hands.txt");

        /// <summary>
        /// A DataRead connected to a peer that has answered with the initial pose.
        /// </summary>
        private sealed class Session : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free loopback port, which Port reads back and
            /// Connect is given as the server's port.
            /// </summary>
            public readonly UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            public readonly DataRead dataRead;
            /// <summary>
            /// Filled by the first Receive with the endpoint DataRead sends from; Send needs it,
            /// which is why the constructor receives before it sends.
            /// </summary>
            private IPEndPoint client;

            public Session(enum_DataSource source, List<double[]> pose)
            {
                // The 5 s timeout makes Receive throw instead of hanging when DataRead never sends
                // the expected packet.
                peer.Client.ReceiveTimeout = 5000;
                dataRead = new DataRead(source);
                Assert.True(dataRead.Connect("127.0.0.1", Port, "127.0.0.1", 0));
                // Byte 6 is the command byte, as the wrong-packet test shows by changing it;
                // DataRead must open with 0xA0 and answer the pose with 0xA2.
                Assert.Equal(0xA0, Receive()[6]);
                Send(Server.InitialPosePacket((byte)source, pose));
                Assert.Equal(0xA2, Receive()[6]);
            }

            public ushort Port => (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port;

            public byte[] Receive()
            {
                return peer.Receive(ref client);
            }

            /// <summary>
            /// from lets a second socket send to the same DataRead endpoint, so a test can check
            /// that packets from another sender are ignored.
            /// </summary>
            public void Send(byte[] packet, UdpClient from = null)
            {
                (from ?? peer).Send(packet, packet.Length, client);
            }

            public _MotionData_[] Motion(Func<_MotionData_[], bool> until)
            {
                return DataReadTests.Motion(dataRead, until);
            }

            /// <summary>
            /// part follows the out parameters' order: 0 body, 1 right hand, 2 left hand. It also
            /// asserts that the pose has arrived.
            /// </summary>
            public float[] InitialNode(int part, int node)
            {
                float[][][] pose = new float[3][][];
                Assert.True(dataRead.GetRecvInitialPosition(out pose[0], out pose[1], out pose[2]));
                return pose[part][node];
            }

            public void Dispose()
            {
                dataRead.DisConnect();
                peer.Close();
            }
        }

        /// <summary>
        /// Body, right and left hand from GetMotionData, read again until they pass or 3 s are up.
        /// </summary>
        private static _MotionData_[] Motion(DataRead dataRead, Func<_MotionData_[], bool> until)
        {
            // Sized 23, 20 and 20 like the body and hand poses. They go in by ref, so
            // GetMotionData may fill or replace them.
            _MotionData_[] md = { new _MotionData_(23), new _MotionData_(20), new _MotionData_(20) };
            // The sleep sits in the loop's iterator, so a break skips it; 300 tries of 10 ms give
            // about 3 s. When until never holds, the last read is returned anyway, so callers must
            // assert on the result.
            for (int i = 0; i < 300; i++, Thread.Sleep(10))
            {
                dataRead.GetMotionData(ref md[0], ref md[1], ref md[2]);
                if (until(md))
                {
                    break;
                }
            }
            return md;
        }

        private static void Near(double[] expected, float[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                // Inclusive range of ±0.001 around each expected value, checked only after the
                // lengths match.
                Assert.InRange(actual[i], expected[i] - 0.001, expected[i] + 0.001);
            }
        }

        /// <summary>
        /// 23 nodes at zero but hips (0) at height up, right foot (3) at zero and right toe (4)
        /// 0.1 ahead along the world's axis forward (0 to 2, negative for the minus side).
        /// </summary>
        private static float[][] BodyPose(int forward, int upAxis, float up)
        {
            float[][] pose = Enumerable.Range(0, 23).Select(i => new float[3]).ToArray();
            pose[0][upAxis] = up;
            // Math.Sign(forward + 0.5f) makes 0 count as plus, so forward 0 puts +0.1 on axis 0
            // and -3 puts -0.1 on axis 0 (|-3| % 3 = 0). Likewise 2 gives +0.1 and -2 gives -0.1
            // on axis 2.
            pose[4][Math.Abs(forward) % 3] = Math.Sign(forward + 0.5f) * 0.1f;
            return pose;
        }

        /// <summary>
        /// 20 nodes at zero but node 11, 0.1 along axis (negative for the minus side) from 9.
        /// </summary>
        private static float[][] HandPose(int axis)
        {
            float[][] pose = Enumerable.Range(0, 20).Select(i => new float[3]).ToArray();
            // Same axis coding as BodyPose: -3 is minus axis 0, 0 is plus axis 0, 1 is plus axis
            // 1.
            pose[11][Math.Abs(axis) % 3] = Math.Sign(axis + 0.5f) * 0.1f;
            return pose;
        }

        [Fact]
        public void ConnectGetsTheInitialPoseAndFramesFromTheServer()
        {
            Server server = Server.Load("hands.txt");
            // Start(0) binds a free port and returns it; this server is stopped in finally.
            ushort port = (ushort)server.Start(0);
            DataRead dataRead = new DataRead(enum_DataSource.DS_Hands);
            try
            {
                Assert.True(dataRead.Connect("127.0.0.1", port, "127.0.0.1", 0));
                // A second Connect while already connected returns false.
                Assert.False(dataRead.Connect("127.0.0.1", port, "127.0.0.1", 0));
                // A right-hand frequency of 20 shows frames are arriving before the initial pose
                // is read.
                Assert.Equal(20, Motion(dataRead, md => md[1].frequency == 20)[1].frequency);
                Assert.True(dataRead.GetRecvInitialPosition(out float[][] poseBody, out float[][] poseRHand, out float[][] poseLHand));
                // A hands-only connection leaves the body's initial pose at zero.
                Assert.All(poseBody, node => Assert.Equal(new float[3], node));
                for (int i = 0; i < 20; i++)
                {
                    // The server pose holds the right hand in nodes 0 to 19 and the left hand in
                    // 20 to 39.
                    Near(server.pose[i], poseRHand[i]);
                    Near(server.pose[20 + i], poseLHand[i]);
                }
            }
            finally
            {
                dataRead.DisConnect();
                server.Stop();
            }
        }

        [Fact]
        public void InitialPoseIsFalseAndZeroBeforeItArrives()
        {
            // Before any pose arrives, the call returns false yet still gives arrays of 23, 20 and
            // 20 zero nodes rather than null.
            Assert.False(new DataRead(enum_DataSource.DS_Body).GetRecvInitialPosition(out float[][] body, out float[][] rHand, out float[][] lHand));
            Assert.Equal(new[] { 23, 20, 20 }, new[] { body.Length, rHand.Length, lHand.Length });
            Assert.All(body.Concat(rHand).Concat(lHand), node => Assert.Equal(new float[3], node));
        }

        [Fact]
        public void DisConnectSendsTheCommandAndConnectWorksAgain()
        {
            using (Session session = new Session(enum_DataSource.DS_Body, Body.pose))
            {
                session.dataRead.DisConnect();
                Assert.Equal(new byte[] { 0xFA, 0x00, 0x00, 0x03, 0x01, 0x11, 0xA1, 0xFB, 0xD8 }, session.Receive());
                // Connect works again on the same DataRead and peer, and opens with 0xA0 as
                // before.
                Assert.True(session.dataRead.Connect("127.0.0.1", session.Port, "127.0.0.1", 0));
                Assert.Equal(0xA0, session.Receive()[6]);
            }
        }

        [Fact]
        public void GetLocalIpListsThisMachinesIPv4Addresses()
        {
            // Expected: IPv4 unicast addresses of non-loopback interfaces that are up or of
            // unknown status. Both sides are sorted, so only the set of addresses is compared.
            IEnumerable<string> expected = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && (n.OperationalStatus == OperationalStatus.Up || n.OperationalStatus == OperationalStatus.Unknown))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString());
            Assert.Equal(expected.OrderBy(a => a), DataRead.GetLocalIp().Select(a => a.ToString()).OrderBy(a => a));
        }

        // The model's pose picks the facing from body nodes 3 and 4, so the server's right toe
        // (0.09, 0.14, 0.02 in geo space) comes out in that world space and facing.
        [Theory]
        [InlineData(_WorldSpace_.WS_Unity, 0, 0.14, 0.02, -0.09)]
        [InlineData(_WorldSpace_.WS_Unity, -3, -0.14, 0.02, 0.09)]
        [InlineData(_WorldSpace_.WS_Unity, 2, 0.09, 0.02, 0.14)]
        [InlineData(_WorldSpace_.WS_Unity, -2, -0.09, 0.02, -0.14)]
        [InlineData(_WorldSpace_.WS_UE4, 0, 0.14, 0.09, 0.02)]
        [InlineData(_WorldSpace_.WS_UE4, -3, -0.14, -0.09, 0.02)]
        [InlineData(_WorldSpace_.WS_UE4, 1, -0.09, 0.14, 0.02)]
        [InlineData(_WorldSpace_.WS_UE4, -1, 0.09, -0.14, 0.02)]
        [InlineData(_WorldSpace_.WS_Geo, 1, 0.09, 0.14, 0.02)]
        public void BodyPoseSetsTheFacing(_WorldSpace_ worldSpace, int forward, double x, double y, double z)
        {
            using (Session session = new Session(enum_DataSource.DS_Body, Body.pose))
            {
                // Hips sit 0.9 up along y; only forward changes between cases. InitialNode(0, 4)
                // reads the server's body node 4 as transformed.
                Assert.True(session.dataRead.SetInitialPosition(worldSpace, BodyPose(forward, 1, 0.9f), null, null));
                Near(new[] { x, y, z }, session.InitialNode(0, 4));
            }
        }

        // Nodes 9 to 11 of each hand give its direction; the two together give the facing, seen
        // on the server's right wrist (0.72, 0, 1.45 in geo space). A hand left out is the other's
        // mirror image; directions that do not pair keep the facing there was.
        [Theory]
        [InlineData(_WorldSpace_.WS_Unity, 0, 0, 0, 1.45, -0.72)]
        [InlineData(_WorldSpace_.WS_Unity, 0, -3, 0.72, 1.45, 0)]
        [InlineData(_WorldSpace_.WS_Unity, 2, -2, 0, 1.45, 0.72)]
        [InlineData(_WorldSpace_.WS_Unity, 0, 9, 0.72, 1.45, 0)]
        [InlineData(_WorldSpace_.WS_Unity, 9, -3, 0.72, 1.45, 0)]
        [InlineData(_WorldSpace_.WS_Unity, 0, 2, -0.72, 1.45, 0)]
        [InlineData(_WorldSpace_.WS_UE4, 1, -1, 0, 0.72, 1.45)]
        [InlineData(_WorldSpace_.WS_UE4, 1, 1, -0.72, 0, 1.45)]
        public void HandPosesSetTheFacing(_WorldSpace_ worldSpace, int rAxis, int lAxis, double x, double y, double z)
        {
            using (Session session = new Session(enum_DataSource.DS_Hands, Hands.pose))
            {
                // First sets a known facing in Unity, right hand along minus x and left along plus
                // x. Cases whose hands do not pair show that this facing is kept.
                session.dataRead.SetInitialPosition(_WorldSpace_.WS_Unity, null, HandPose(-3), HandPose(0));
                // 9 is this test's code for leaving that hand out, which passes null.
                session.dataRead.SetInitialPosition(worldSpace, null, rAxis == 9 ? null : HandPose(rAxis), lAxis == 9 ? null : HandPose(lAxis));
                Near(new[] { x, y, z }, session.InitialNode(1, 0));
            }
        }

        // The frame's root is scaled by the model's hips-to-toe height over the server's
        // (0.49 / 0.98), then given in the world space with the facing of the pose.
        [Theory]
        [InlineData(_WorldSpace_.WS_Geo, 1, 2, new[] { 0, 0.03, 0.505 }, new[] { 0.9888, 0, 0, 0.1494 })]
        [InlineData(_WorldSpace_.WS_Unity, 2, 1, new[] { 0, 0.505, 0.03 }, new[] { 0.9888, 0, -0.1494, 0 })]
        [InlineData(_WorldSpace_.WS_UE4, 1, 2, new[] { 0, 0.03, 0.505 }, new[] { 0.9888, 0, 0, -0.1494 })]
        public void MotionDataGivesTheNewestFrameInTheWorldSpace(_WorldSpace_ worldSpace, int forward, int upAxis, double[] root, double[] quaternion)
        {
            using (Session session = new Session(enum_DataSource.DS_Body, Body.pose))
            {
                // The model's hips sit 0.49 up, half of the server's 0.98, so the root comes out
                // halved. Frame 3 of the body file is sent as frame index 7, which the poll waits
                // for.
                session.dataRead.SetInitialPosition(worldSpace, BodyPose(forward, upAxis, 0.49f), null, null);
                session.Send(Server.FramePacket(1, 7, Body.frames[3]));
                _MotionData_ body = session.Motion(md => md[0].frameIndex == 7)[0];
                Assert.True(body.isUpdate);
                Assert.Equal(7, body.frameIndex);
                Assert.Equal(0.84f, body.devicePower, 3);
                Assert.Equal(20, body.frequency);
                // Every sensor state is expected to be 1 except node 14, which is 2.
                Assert.Equal(Enumerable.Range(0, 23).Select(i => i == 14 ? 2 : 1), body.sensorState.Select(s => (int)s));
                Near(root, body.rootPosition);
                Near(quaternion, body.quaternion[0]);
            }
        }

        // The root keeps the server's scale when the server's pose has no height, or when the
        // model's pose is of the hands alone.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RootIsNotScaledWithoutBothHeights(bool flatServerPose)
        {
            // flatServerPose zeroes every server node's z, the up axis in geo space, so the server
            // has no height. Otherwise the model gets only a left hand. Either way the expected
            // root (0, 0.06, 1.01) is double the scaled (0, 0.03, 0.505) of the test above, so it
            // is unscaled.
            List<double[]> pose = Body.pose.Select(node => new[] { node[0], node[1], flatServerPose ? 0.0 : node[2] }).ToList();
            using (Session session = new Session(enum_DataSource.DS_Body, pose))
            {
                session.dataRead.SetInitialPosition(_WorldSpace_.WS_Geo, flatServerPose ? BodyPose(1, 2, 0.49f) : null, null, flatServerPose ? null : HandPose(1));
                session.Send(Server.FramePacket(1, 7, Body.frames[3]));
                Near(new[] { 0, 0.06, 1.01 }, session.Motion(md => md[0].frameIndex == 7)[0].rootPosition);
            }
        }

        /// <summary>
        /// Run as "mono Tests.exe port": a caller that takes a body frame from the server on that
        /// port and returns without DisConnect.
        /// </summary>
        private static void Main(string[] args)
        {
            // DisConnect is left out on purpose; the child test expects the process to exit
            // anyway.
            DataRead dataRead = new DataRead(enum_DataSource.DS_Body);
            dataRead.Connect("127.0.0.1", ushort.Parse(args[0]), "127.0.0.1", 0);
            // Prints 0 when no frame with an index above 0 arrived within Motion's 3 s.
            Console.WriteLine(Motion(dataRead, md => md[0].frameIndex > 0)[0].frameIndex);
        }

        [Fact]
        public void ACallerThatNeverDisConnectsCanExit()
        {
            Server server = Server.Load("body.txt");
            // The server's port becomes Main's argument. The working directory is the test output
            // directory so the relative Tests.exe is found.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Tests.exe " + server.Start(0))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (Process process = Process.Start(start))
            {
                try
                {
                    // The process must exit within 10 s with code 0. Printed output other than "0"
                    // shows it really read a frame.
                    Assert.True(process.WaitForExit(10000));
                    Assert.Equal(0, process.ExitCode);
                    Assert.NotEqual("0", process.StandardOutput.ReadToEnd().Trim());
                }
                finally
                {
                    // Kills a child that is still running so it does not outlive the test.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    server.Stop();
                }
            }
        }

        [Fact]
        public void AHandWithoutItsUpdateFlagKeepsItsFrame()
        {
            using (Session session = new Session(enum_DataSource.DS_Hands, Hands.pose))
            {
                session.Send(Server.FramePacket(2, 1, Hands.frames[0]));
                session.Motion(md => md[2].frameIndex == 1);
                // Frame 2 carries an empty Part for the right hand and real data only for the
                // left. The right hand should keep frame 1's index and power, 0.80, while the left
                // takes 0.77.
                session.Send(Server.FramePacket(2, 2, new List<Part> { new Part(), Hands.frames[1][1] }));
                _MotionData_[] md2 = session.Motion(md => md[2].frameIndex == 2);
                Assert.Equal(1, md2[1].frameIndex);
                Assert.Equal(0.80f, md2[1].devicePower, 3);
                Assert.Equal(0.77f, md2[2].devicePower, 3);
                Near(new[] { -0.72, 0, 1.44 }, md2[2].rootPosition);
            }
        }

        [Fact]
        public void PacketsThatAreNotTheServersFramesAreIgnored()
        {
            using (Session session = new Session(enum_DataSource.DS_Body, Body.pose))
            using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                session.Send(Server.FramePacket(1, 1, Body.frames[0]));
                session.Motion(md => md[0].frameIndex == 1);
                // The same frame under index 9 is the base for each refused variant; sending it
                // unchanged at the end shows that only the changes caused the refusal.
                byte[] frame = Server.FramePacket(1, 9, Body.frames[0]);
                List<byte[]> refused = new List<byte[]>
                {
                    Server.Packet(1, 0xA2, new byte[100]),
                    frame.Take(frame.Length - 1).ToArray()
                };
                // A wrong source, type or command.
                foreach (int[] change in new[] { new[] { 4, 2 }, new[] { 5, 4 }, new[] { 6, 0xA3 } })
                {
                    byte[] wrong = (byte[])frame.Clone();
                    wrong[change[0]] = (byte)change[1];
                    refused.Add(wrong);
                }
                foreach (byte[] packet in refused)
                {
                    session.Send(packet);
                }
                session.Send(frame, other);
                // Gives DataRead time to handle every refused packet before the single read below.
                Thread.Sleep(200);
                // until always true reads once; frame index 1 means nothing was taken after the
                // first frame.
                Assert.Equal(1, session.Motion(md => true)[0].frameIndex);
                session.Send(frame);
                Assert.Equal(9, session.Motion(md => md[0].frameIndex == 9)[0].frameIndex);
            }
        }

        [Fact]
        public void HandsAreMovedOntoTheBodysWrists()
        {
            MocapDefinitions.RecvMotionData body = new MocapDefinitions.RecvMotionData(23) { isUpdate = true };
            MocapDefinitions.RecvMotionData rHand = new MocapDefinitions.RecvMotionData(20) { isUpdate = true };
            MocapDefinitions.RecvMotionData lHand = new MocapDefinitions.RecvMotionData(20) { isUpdate = true };
            body.position[18] = new[] { 1.0, 2.0, 3.0 };
            body.position[22] = new[] { -1.0, 2.0, 3.0 };
            rHand.position[0] = new[] { 0.0, 0.0, 1.0 };
            rHand.position[5] = new[] { 0.5, 0.0, 1.0 };
            lHand.position[5] = new[] { -0.5, 0.0, 0.0 };
            // Calls the non-public DataProcessing directly with the three parts. The expected
            // values match each hand shifted by its body wrist minus its node 0. For the right
            // hand that shift is (1, 2, 3) - (0, 0, 1) = (1, 2, 2), moving node 5 from (0.5, 0, 1)
            // to (1.5, 2, 3). The left hand's shift is (-1, 2, 3), taking its node 5 to (-1.5, 2,
            // 3).
            typeof(DataRead).GetMethod("DataProcessing", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new DataRead(enum_DataSource.DS_Body), new object[] { body, rHand, lHand });
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, rHand.position[0]);
            Assert.Equal(new[] { 1.5, 2.0, 3.0 }, rHand.position[5]);
            Assert.Equal(new[] { -1.5, 2.0, 3.0 }, lHand.position[5]);
        }
    }
}
