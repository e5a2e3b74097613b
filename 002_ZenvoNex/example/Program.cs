// The library's example: connects to a capture server, sets the model's pose, prints the initial
// pose the server sent and a few motion frames, then disconnects.
// Usage: mono ZenvoNexExample.exe body|hands geo|unity|ue4 <server ip> <port> [pose file]
// The pose file holds one node a line, "x y z": 23 lines for the body; for the hands 20 lines (the
// right hand alone) or 40 (the right hand, then the left).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ZenvoNex;

namespace ZenvoNexExample
{
    class Program
    {
        /// <summary>
        /// Reads the arguments, then drives DataRead in the order the example needs: Connect,
        /// SetInitialPosition, polling GetRecvInitialPosition, sampling GetMotionData, and
        /// DisConnect.
        /// </summary>
        static void Main(string[] args)
        {
            // With fewer than four arguments, the usage is printed and the program returns before
            // any connection is made; the fifth argument, the pose file, is optional.
            if (args.Length < 4)
            {
                Console.WriteLine("usage: ZenvoNexExample.exe body|hands geo|unity|ue4 <server ip> <port> [pose file]");
                return;
            }
            // Any first argument other than "body" selects the hands, and any second argument
            // other than "unity" or "ue4" falls back to geo space.
            bool body = args[0] == "body";
            _WorldSpace_ worldSpace = args[1] == "unity" ? _WorldSpace_.WS_Unity : args[1] == "ue4" ? _WorldSpace_.WS_UE4 : _WorldSpace_.WS_Geo;
            // Lines that do not split into exactly three fields are dropped rather than rejected,
            // so blank lines pass. A field that is not an invariant-culture number makes
            // float.Parse throw. Without a fifth argument, pose stays null.
            float[][] pose = args.Length < 5 ? null : File.ReadAllLines(args[4])
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 3)
                .Select(f => f.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray())
                .ToArray();

            Console.WriteLine("local addresses: " + string.Join(", ", DataRead.GetLocalIp()));
            DataRead dataRead = new DataRead(body ? enum_DataSource.DS_Body : enum_DataSource.DS_Hands);
            Console.WriteLine("connect: " + dataRead.Connect(args[2], ushort.Parse(args[3]), "127.0.0.1", 0));
            if (body)
            {
                dataRead.SetInitialPosition(worldSpace, pose, null, null);
            }
            else
            {
                // The first 20 nodes go to the right hand. The left hand gets every node from the
                // 21st on, and only when the file has at least 40 lines, so a 41-line file gives
                // the left hand 21 nodes.
                dataRead.SetInitialPosition(worldSpace, null,
                    pose == null ? null : pose.Take(20).ToArray(),
                    pose == null || pose.Length < 40 ? null : pose.Skip(20).ToArray());
            }

            float[][] initialBody, initialRHand, initialLHand;
            // Polls up to 50 times with 100 ms sleeps, about 5 seconds, and stops as soon as a
            // call returns true.
            for (int i = 0; i < 50 && !dataRead.GetRecvInitialPosition(out initialBody, out initialRHand, out initialLHand); i++)
            {
                Thread.Sleep(100);
            }
            // Asks once more so that both the printed result and the out arrays reflect the state
            // after the loop, whether it succeeded or ran out of tries.
            Console.WriteLine("initial pose received: " + dataRead.GetRecvInitialPosition(out initialBody, out initialRHand, out initialLHand));
            if (body)
            {
                PrintPose("body", initialBody);
            }
            else
            {
                PrintPose("right hand", initialRHand);
                PrintPose("left hand", initialLHand);
            }

            // The three buffers are created once and passed by ref to every read; the body buffer
            // is sized with NODES_BODY and each hand with NODES_HAND.
            _MotionData_ motionBody = new _MotionData_(DataRead.NODES_BODY);
            _MotionData_ motionRHand = new _MotionData_(DataRead.NODES_HAND);
            _MotionData_ motionLHand = new _MotionData_(DataRead.NODES_HAND);
            // Takes five samples 250 ms apart, about 1.25 seconds in all.
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(250);
                dataRead.GetMotionData(ref motionBody, ref motionRHand, ref motionLHand);
                if (body)
                {
                    PrintFrame("body", motionBody);
                }
                else
                {
                    PrintFrame("right hand", motionRHand);
                    PrintFrame("left hand", motionLHand);
                }
            }
            dataRead.DisConnect();
            Console.WriteLine("disconnected");
        }

        /// <summary>
        /// Formats each value with three decimals and '.' whatever the machine's culture, so 1.5f
        /// gives "1.500".
        /// </summary>
        static string Join(float[] values)
        {
            return string.Join(" ", values.Select(v => v.ToString("0.000", CultureInfo.InvariantCulture)));
        }

        static void PrintPose(string part, float[][] nodes)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                Console.WriteLine("{0} node {1}: {2}", part, i, Join(nodes[i]));
            }
        }

        /// <summary>
        /// The sensor states are cast to int and run together, so states 0, 1 and 4 print as "014".
        /// Only quaternion[0] is shown.
        /// </summary>
        static void PrintFrame(string part, _MotionData_ md)
        {
            Console.WriteLine("{0}: frame {1}, power {2:0.00}, frequency {3}, states {4}, root {5}, quaternion {6}",
                part, md.frameIndex, md.devicePower, md.frequency, string.Join("", md.sensorState.Select(s => (int)s)),
                Join(md.rootPosition), Join(md.quaternion[0]));
        }
    }
}
