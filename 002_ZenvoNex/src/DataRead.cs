/*
 * Receives motion-capture frames over UDP from one remote endpoint and hands them to callers of
 * GetMotionData, converted into a chosen world space. Connect opens the socket and sends a connect
 * command. OnRecv runs for each datagram: it drops those from other endpoints, and Judgement
 * checks the packet frame, consumes the connect reply that carries the server's initial pose
 * (answering with a motion-data request) and passes on only motion packets. Motion bytes go into
 * one locked slot, and the first of them starts a background thread that takes the newest slot
 * contents, parses them, scales the hips and moves the hands onto the body's wrists in Geo space,
 * then converts the result and swaps it into fields guarded by a second lock. SetInitialPosition
 * picks the model type and facing axis and stages the caller's pose in Geo space; the worker
 * thread takes it over on its next frame. DisConnect clears the open flag, which ends the worker
 * loop, and sends a disconnect command.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Net;

namespace ZenvoNex
{
    /// <summary>
    /// One instance serves one connection at a time. Its state is shared between three threads: the
    /// caller's thread, the UDP receive callback, and the worker thread started on the first motion
    /// packet.
    /// </summary>
    public class DataRead
    {

        #region------------------Data members------------------
        #region------------Projected variables/values------------
        /// <summary>
        /// The number of nodes of PrisaLix body model. Every node contains its position and quaternion.
        /// </summary>
        public const int NODES_BODY = 23;

        /// <summary>
        /// The number of nodes of PrisaLix hand model. Every node contains its position and quaternion.
        /// </summary>
        public const int NODES_HAND = 20;

        /// <summary>
        /// The max length of buffer used to store data received from the server
        /// </summary>
        private const int BUFFERLEN_MAX = 1024;
        private const int DSTNUM_MAX = 100;
        #endregion-----

        #region------------Private variables/values------------
        /// <summary>
        /// Connect sets this only when both the socket opens and the connect command is sent.
        /// DisConnect clears it before anything else, and the worker thread polls it each pass, so
        /// clearing it ends that thread.
        /// </summary>
        private bool __isOpen;
        /// <summary>
        /// Fixed at construction. It goes into every command this instance sends, and Judgement
        /// compares it with the data-source byte of each incoming packet.
        /// </summary>
        private enum_DataSource __dataSource;

        /// <summary>
        /// Connect resets this. OnRecv sets it on the first motion packet after that and starts the
        /// worker thread at the same moment, so each connection gets its worker from its first
        /// motion frame.
        /// </summary>
        private bool __isReceivedFirstFrame;
        /// <summary>
        /// SetInitialPosition chooses the model type from which of its arrays are non-null, and a
        /// body array takes precedence over hands. Only NUT_BODY lets DataProcessing rescale the
        /// hips.
        /// </summary>
        private enum enum_ModelType
        {
            NUT_NONE = 0,
            NUT_BODY = 1,
            NUT_HANDS = 2,
        }
        /// <summary>
        /// Holds the destination, the world space and facing axis used for every conversion, and
        /// two pose sets in Geo space, each row holding three coordinates. The Recv arrays are
        /// filled from the server's connect reply. The Input arrays are copied from the caller's
        /// staged pose by DataProcessing.
        /// </summary>
        [Serializable] private class CInitialInfo
        {
            /// <summary>
            /// Set by SetInitialPosition on the caller's thread and cleared by DataProcessing on
            /// the worker thread once it has cloned the staged arrays.
            /// </summary>
            public bool isUpdateInputInitialPosition;
            public bool isHaveSettedInitialPosition;
            /// <summary>
            /// Set by Judgement after the connect reply is parsed. It gates GetRecvInitialPosition
            /// and the hips scaling in DataProcessing.
            /// </summary>
            public bool isRecvInitialPosition;
            public _WorldSpace_ worldSpace_use;
            public SpaceChange.enum_Face2Axis face2Axis_use;
            public enum_ModelType modelType;
            public string dst_ip;
            public UInt16 dst_port;
            public double[][] InitialPositionBody_Recv_Geo;
            public double[][] InitialPositionHandR_Recv_Geo;
            public double[][] InitialPositionHandL_Recv_Geo;
            public double[][] InitialPositionBody_Input_Geo;
            public double[][] InitialPositionHandR_Input_Geo;
            public double[][] InitialPositionHandL_Input_Geo;
            public CInitialInfo()
            {
                this.isUpdateInputInitialPosition = false;
                this.isHaveSettedInitialPosition = false;
                this.isRecvInitialPosition       = false;
                // Until SetInitialPosition runs, conversions stay in Geo space with FACE_NY. In
                // Geo space, Geo2Other copies values and does not use the axis.
                this.worldSpace_use              = _WorldSpace_.WS_Geo;
                this.face2Axis_use               = SpaceChange.enum_Face2Axis.FACE_NY;
                // OnRecv compares this string with the sender's address text. DisConnect sends the
                // disconnect command only when Connect has stored a non-empty address here.
                this.dst_ip                      = "";
                this.dst_port                    = 0;
                // Each array is allocated as node count by 3 coordinates, so the arrays exist
                // before any reply or SetInitialPosition call fills them.
                myFunc.Create(out InitialPositionBody_Recv_Geo, NODES_BODY, 3);
                myFunc.Create(out InitialPositionHandR_Recv_Geo, NODES_HAND, 3);
                myFunc.Create(out InitialPositionHandL_Recv_Geo, NODES_HAND, 3);
                myFunc.Create(out InitialPositionBody_Input_Geo, NODES_BODY, 3);
                myFunc.Create(out InitialPositionHandR_Input_Geo, NODES_HAND, 3);
                myFunc.Create(out InitialPositionHandL_Input_Geo, NODES_HAND, 3);
            }
        };
        private CInitialInfo __InitialInfo = new CInitialInfo();
        
        /// <summary>
        /// Staging copies written by SetInitialPosition on the caller's thread. DataProcessing
        /// clones them into __InitialInfo, so the worker thread scales against its own copy.
        /// </summary>
        private double[][] __initialPositionBody_Input_Geo;
        private double[][] __initialPositionHandR_Input_Geo;
        private double[][] __initialPositionHandL_Input_Geo;

        /// <summary>
        /// One datagram's payload with a flag. The buffer holds at most BUFFERLEN_MAX bytes, and
        /// recvBytesLen says how many of them belong to the latest packet.
        /// </summary>
        [Serializable] private class CRecvInfo
        {
            public bool isUpdate;
            public int recvBytesLen;
            public byte[] recvBytes;
            public CRecvInfo()
            {
                isUpdate = false;
                recvBytesLen = 0;
                recvBytes = new byte[BUFFERLEN_MAX];
            }
        };
        /// <summary>
        /// A one-slot mailbox between OnRecv and the worker thread, guarded by __lockRecvInfo. A
        /// packet that arrives before the worker has taken the previous one overwrites it, so the
        /// worker only ever parses the newest packet.
        /// </summary>
        private CRecvInfo __RecvInfo = new CRecvInfo();
        
        /// <summary>
        /// The UDP wrapper. Its receive event is wired to OnRecv in the constructor, and it is
        /// opened by Connect and closed by DisConnect or by a failed connect send.
        /// </summary>
        private AsyncUdpClass __udp = new AsyncUdpClass();
        private object __lockRecvInfo = new object();

        /// <summary>
        /// The last complete frame of each part, already converted to the chosen world space. The
        /// worker thread replaces these objects whole under __lockMotionData, and GetMotionData
        /// copies out of them under the same lock.
        /// </summary>
        private MocapDefinitions.MotionData __MotionData_body = new MocapDefinitions.MotionData(NODES_BODY);
        private MocapDefinitions.MotionData __MotionData_rHand = new MocapDefinitions.MotionData(NODES_HAND);
        private MocapDefinitions.MotionData __MotionData_lHand = new MocapDefinitions.MotionData(NODES_HAND);
        private object __lockMotionData = new object();

        #endregion-----

        #endregion-----------------------


        #region------------------Function members--------------

        #region------------Public function------------
        /// <summary>
        /// The receive handler is registered before any Open, so no datagram can arrive without
        /// OnRecv seeing it. The staged pose arrays are allocated here so SetInitialPosition can
        /// write rows into them directly.
        /// </summary>
        public DataRead(enum_DataSource dataSource)
        {
            __dataSource = dataSource;
            __udp.SetBytesReceivedEvent(OnRecv);
            myFunc.Create(out __initialPositionBody_Input_Geo, NODES_BODY, 3);
            myFunc.Create(out __initialPositionHandR_Input_Geo, NODES_HAND, 3);
            myFunc.Create(out __initialPositionHandL_Input_Geo, NODES_HAND, 3);
        }
        ~DataRead()
        {
            // At process exit the socket may be finalized already and the send's callback no
            // longer runs, so a DisConnect from here would crash or hang.
            if (__isOpen && !Environment.HasShutdownStarted)
            {
                DisConnect();
            }
        }
        /// <summary>
        /// Binds to the first local address on a port the system picks, then sends the connect
        /// command; the socket is closed again if the command cannot be built or sent. Returns
        /// false without changes when already open.
        /// </summary>
        public bool Connect(string dst_ip, UInt16 dst_port)
        {
            if (__isOpen == true)
            {
                return false;
            }

            // Local port 0 lets the system choose a free port. The server's replies come back to
            // that bound endpoint.
            __isOpen = __udp.Open(AsyncUdpClass.GetLocalIP()[0].ToString(), 0);
            // Cleared so that the first motion packet of this connection starts a new worker
            // thread.
            __isReceivedFirstFrame = false;
            if (__isOpen)
            {
                // The destination must be stored before the send: SendConnectCommand reads it from
                // __InitialInfo, and so does OnRecv's sender filter.
                __InitialInfo.dst_ip = dst_ip;
                __InitialInfo.dst_port = dst_port;
                // From here on, the open state reflects whether the connect command could be built
                // and sent.
                __isOpen = SendConnectCommand(__dataSource);

                if (!__isOpen)
                {
                    __udp.Close();
                }
            }
            return __isOpen;
        }
        /// <summary>
        /// Same as the other overload, except that the socket binds to the given local address and
        /// port. Port 0 again leaves the choice to the system.
        /// </summary>
        public bool Connect(string dst_ip, UInt16 dst_port, string local_ip, UInt16 local_port)
        {
            if (__isOpen == true)
            {
                return false;
            }

            __isOpen = __udp.Open(local_ip, local_port);
            __isReceivedFirstFrame = false;
            if (__isOpen)
            {
                __InitialInfo.dst_ip = dst_ip;
                __InitialInfo.dst_port = dst_port;
                __isOpen = SendConnectCommand(__dataSource);

                if (!__isOpen)
                {
                    __udp.Close();
                }
            }

            return __isOpen;
        }
        /// <summary>
        /// Calling it when not open does nothing. The flag is cleared first so the worker loop
        /// stops on its next pass. The destination and poses in __InitialInfo are kept.
        /// </summary>
        public void DisConnect()
        {
            if (!__isOpen)
            {
                return;
            }
            __isOpen = false;
            if (__InitialInfo.dst_ip != "")
            {
                // Sent only when Connect stored a destination, because the command goes to
                // __InitialInfo's address and port.
                SendBreakMotionDataCommand(__dataSource);
            }
            __udp.Close();
        }
        /// <summary>
        /// The outputs are always allocated (23x3 for the body, 20x3 for each hand) before the
        /// check, so callers get zero-filled arrays together with a false result until the server's
        /// connect reply has been parsed.
        /// </summary>
        public bool GetRecvInitialPosition(   out float[][] initialPosition_body
                                            , out float[][] initialPosition_rHand
                                            , out float[][] initialPosition_lHand)
        {
            myFunc.Create(out initialPosition_body, NODES_BODY, 3);
            myFunc.Create(out initialPosition_rHand, NODES_HAND, 3);
            myFunc.Create(out initialPosition_lHand, NODES_HAND, 3);
            if (!__InitialInfo.isRecvInitialPosition)
            {
                return false;
            }
            // Each Geo row is converted with the current world space and facing axis, so the
            // result follows the last SetInitialPosition call. Rows of length 3 take the position
            // path in Geo2Other.
            for (int i = 0; i < NODES_BODY; i++)
            {
                Geo2Other(__InitialInfo.InitialPositionBody_Recv_Geo[i], ref initialPosition_body[i]
                , __InitialInfo.worldSpace_use, __InitialInfo.face2Axis_use);                                
            }
            for (int i = 0; i < NODES_HAND; i++)
            {
                Geo2Other(__InitialInfo.InitialPositionHandR_Recv_Geo[i], ref initialPosition_rHand[i]
                    , __InitialInfo.worldSpace_use, __InitialInfo.face2Axis_use);
                Geo2Other(__InitialInfo.InitialPositionHandL_Recv_Geo[i], ref initialPosition_lHand[i]
                    , __InitialInfo.worldSpace_use, __InitialInfo.face2Axis_use);
            }
            return true;
        }
        /// <summary>
        /// Stores the world space and chooses the model type. If only one hand is given, the other
        /// is mirrored from it. The facing axis is judged, and the pose is converted into the
        /// staged Geo arrays. The flags then tell the worker thread to take the pose on its next
        /// frame. It always returns true.
        /// </summary>
        public bool SetInitialPosition(  _WorldSpace_ worldSpace
                                        , float[][] initialPosition_Body
                                        , float[][] initialPosition_rHand
                                        , float[][] initialPosition_lHand )
        {
            __InitialInfo.worldSpace_use = worldSpace;

            // When a body is given, any hand arrays are still converted below, but the model type
            // stays NUT_BODY.
            if (initialPosition_Body != null)
            {
                __InitialInfo.modelType = enum_ModelType.NUT_BODY;
            }
            else if (initialPosition_rHand != null || initialPosition_lHand != null)
            {
                __InitialInfo.modelType = enum_ModelType.NUT_HANDS;
            }
            else
            {
                __InitialInfo.modelType = enum_ModelType.NUT_NONE;
            }

            //Complete hand data.
            {
                if (__InitialInfo.modelType == enum_ModelType.NUT_HANDS)
                {
                    if (initialPosition_rHand == null)
                    {
                        // The mirror axis is the one with the largest
                        // MiddleFinger-to-MiddleFinger3 distance. For example, differences (0.02,
                        // 0.08, 0.01) make axis_0 < axis_1 pick 1, and axis_1 < axis_2 is false,
                        // so 1 stays. On a tie the lower index wins, because the comparisons are
                        // strict.
                        int mirrorAxis = 0;
                        double axis_0 = Math.Abs(initialPosition_lHand[(int)_HandNodes_.HN_MiddleFinger][0] - initialPosition_lHand[(int)_HandNodes_.HN_MiddleFinger3][0]);
                        double axis_1 = Math.Abs(initialPosition_lHand[(int)_HandNodes_.HN_MiddleFinger][1] - initialPosition_lHand[(int)_HandNodes_.HN_MiddleFinger3][1]);
                        double axis_2 = Math.Abs(initialPosition_lHand[(int)_HandNodes_.HN_MiddleFinger][2] - initialPosition_lHand[(int)_HandNodes_.HN_MiddleFinger3][2]);
                        if (axis_0 < axis_1)
                        {
                            mirrorAxis = 1;
                            if (axis_1 < axis_2)
                            {
                                mirrorAxis = 2;
                            }
                        }
                        else
                        {
                            if (axis_0 < axis_2)
                            {
                                mirrorAxis = 2;
                            }
                        }
                        // A new array is built, so the caller's arrays are never written.
                        initialPosition_rHand = new float[NODES_HAND][];
                        for (int i = 0; i < NODES_HAND; i++)
                        {
                            initialPosition_rHand[i] = new float[3];
                            for (int j = 0; j < 3; j++)
                            {
                                if (j != mirrorAxis)
                                {
                                    initialPosition_rHand[i][j] = initialPosition_lHand[i][j];
                                }
                                else
                                {
                                    // Reflects the coordinate about the HN_Hand node. For example,
                                    // hand at 0.5 and node at 0.58 gives 2*0.5-0.58 = 0.42. The
                                    // other two coordinates are copied unchanged.
                                    initialPosition_rHand[i][j] = 2f * initialPosition_lHand[(int)_HandNodes_.HN_Hand][j] - initialPosition_lHand[i][j];
                                }
                            }
                        }

                    }
                    else if (initialPosition_lHand == null)
                    {
                        // The same axis choice and reflection as above, in the other direction: it
                        // builds the left hand from the given right hand.
                        int mirrorAxis = 0;
                        double axis_0 = Math.Abs(initialPosition_rHand[(int)_HandNodes_.HN_MiddleFinger][0] - initialPosition_rHand[(int)_HandNodes_.HN_MiddleFinger3][0]);
                        double axis_1 = Math.Abs(initialPosition_rHand[(int)_HandNodes_.HN_MiddleFinger][1] - initialPosition_rHand[(int)_HandNodes_.HN_MiddleFinger3][1]);
                        double axis_2 = Math.Abs(initialPosition_rHand[(int)_HandNodes_.HN_MiddleFinger][2] - initialPosition_rHand[(int)_HandNodes_.HN_MiddleFinger3][2]);
                        if (axis_0 < axis_1)
                        {
                            mirrorAxis = 1;
                            if (axis_1 < axis_2)
                            {
                                mirrorAxis = 2;
                            }
                        }
                        else
                        {
                            if (axis_0 < axis_2)
                            {
                                mirrorAxis = 2;
                            }
                        }
                        initialPosition_lHand = new float[NODES_HAND][];
                        for (int i = 0; i < NODES_HAND; i++)
                        {
                            initialPosition_lHand[i] = new float[3];
                            for (int j = 0; j < 3; j++)
                            {
                                if (j != mirrorAxis)
                                {
                                    initialPosition_lHand[i][j] = initialPosition_rHand[i][j];
                                }
                                else
                                {
                                    initialPosition_lHand[i][j] = 2f * initialPosition_rHand[(int)_HandNodes_.HN_Hand][j] - initialPosition_rHand[i][j];
                                }
                            }
                        }

                    }
                }
            }//Complete hand data
            {
                if (__InitialInfo.modelType == enum_ModelType.NUT_BODY)
                {
                    // The facing axis comes from the body's foot direction. The caller's body pose
                    // is converted into the staged Geo body array with that axis.
                    JudgeInitialModelPoseAndFace2Axis(__InitialInfo.worldSpace_use, initialPosition_Body, 
                        ref __initialPositionBody_Input_Geo, 
                        ref __InitialInfo.face2Axis_use);
                    // Hands given alongside a body are converted row by row with the facing axis
                    // just judged from the body. Any hand that was not given keeps its previous
                    // staged values.
                    if (initialPosition_rHand != null || initialPosition_lHand != null)
                    {
                        for (int i = 0; i < NODES_HAND; i++)
                        {
                            if (initialPosition_rHand != null)
                            {
                                Other2Geo(initialPosition_rHand[i], ref __initialPositionHandR_Input_Geo[i]
                                    , __InitialInfo.worldSpace_use, __InitialInfo.face2Axis_use);
                            }
                            if (initialPosition_lHand != null)
                            {
                                Other2Geo(initialPosition_lHand[i], ref __initialPositionHandL_Input_Geo[i]
                                    , __InitialInfo.worldSpace_use, __InitialInfo.face2Axis_use);
                            }
                        }
                    }
                }
                else if (__InitialInfo.modelType == enum_ModelType.NUT_HANDS)
                {
                    // Only reached with both hand arrays set, because the block above has mirrored
                    // any missing one.
                    JudgeInitialModelPoseAndFace2Axis(__InitialInfo.worldSpace_use, initialPosition_rHand, initialPosition_lHand,
                        ref __initialPositionHandR_Input_Geo, ref __initialPositionHandL_Input_Geo,
                        ref __InitialInfo.face2Axis_use);
                }
                else
                {
                    // With no pose at all, the facing axis falls back to a fixed value for each
                    // world space, and no staged arrays change.
                    if(__InitialInfo.worldSpace_use == _WorldSpace_.WS_Unity)
                    {
                        __InitialInfo.face2Axis_use = SpaceChange.enum_Face2Axis.FACE_PZ;
                    }
                    else if (__InitialInfo.worldSpace_use == _WorldSpace_.WS_UE4)
                    {
                        __InitialInfo.face2Axis_use = SpaceChange.enum_Face2Axis.FACE_PY;
                    }
                    else
                    {
                        __InitialInfo.face2Axis_use = SpaceChange.enum_Face2Axis.FACE_NY;
                    }
                }
            }

            // The worker thread checks this flag in DataProcessing and copies the staged arrays
            // exactly once per call.
            __InitialInfo.isUpdateInputInitialPosition = true;
            __InitialInfo.isHaveSettedInitialPosition = true;
            return true;
        }
        /// <summary>
        /// Lists the local addresses from the UDP wrapper. The first one is what the two-argument
        /// Connect binds to.
        /// </summary>
        public static List<IPAddress> GetLocalIp()
        {
            return AsyncUdpClass.GetLocalIP();
        }
        /// <summary>
        /// Each output is replaced by a copy taken under __lockMotionData, so the caller can keep it
        /// while newer frames arrive.
        /// </summary>
        public void GetMotionData(ref _MotionData_ md_b, ref _MotionData_ md_rh, ref _MotionData_ md_lh)
        {
            lock (__lockMotionData)
            {
                DataTransform_ToOut(__MotionData_body, ref md_b);
                DataTransform_ToOut(__MotionData_rHand, ref md_rh);
                DataTransform_ToOut(__MotionData_lHand, ref md_lh);
            }
        }
        #endregion-----

        #region------------Private function------------
        /// <summary>
        /// Runs on the UDP receive callback. It filters by sender, classifies the datagram through
        /// Judgement, posts motion bytes into the mailbox, and starts the worker thread on the
        /// first motion packet.
        /// </summary>
        void OnRecv(IPEndPoint dstAddr, byte[] recvBuffer)
        {
            // The sender's address and port must match the stored destination exactly. Datagrams
            // from any other endpoint are ignored, and so is all traffic before Connect stores the
            // destination.
            if (dstAddr.Address.ToString() != __InitialInfo.dst_ip || dstAddr.Port != __InitialInfo.dst_port)
            {
                return;
            }

            int recvLen = Judgement(recvBuffer);
            // Zero covers both rejected packets and the connect reply, which Judgement has already
            // handled by the time it returns.
            if (recvLen == 0)
            {
                return;
            }

            if (recvLen > 0)
            {
                lock (__lockRecvInfo)
                {
                    __RecvInfo.recvBytesLen = recvLen;
                    // Only recvLen bytes are copied. Bytes past that in the mailbox buffer keep
                    // whatever an earlier, longer packet left there.
                    myFunc.Copy(ref __RecvInfo.recvBytes, recvBuffer, recvLen);
                    __RecvInfo.isUpdate = true;
                }

                // Later motion packets only refresh the mailbox. The one worker started here keeps
                // consuming them until the connection ends.
                if (!__isReceivedFirstFrame)
                {
                    //Data reception is thread safe mode.
                    __isReceivedFirstFrame = true;
                    //Create a working thread
                    CRecvInfo recvInfo = new CRecvInfo();
                    MocapDefinitions.RecvMotionData rmd_b = new MocapDefinitions.RecvMotionData(NODES_BODY);
                    MocapDefinitions.RecvMotionData rmd_rh = new MocapDefinitions.RecvMotionData(NODES_HAND);
                    MocapDefinitions.RecvMotionData rmd_lh = new MocapDefinitions.RecvMotionData(NODES_HAND);
                    MocapDefinitions.MotionData md_b = new MocapDefinitions.MotionData(NODES_BODY);
                    MocapDefinitions.MotionData md_rh = new MocapDefinitions.MotionData(NODES_HAND);
                    MocapDefinitions.MotionData md_lh = new MocapDefinitions.MotionData(NODES_HAND);
                    // A background thread, so a caller that never calls DisConnect can still exit.
                    new Thread(() =>
                    {
                        // The loop ends when DisConnect clears __isOpen or when
                        // __isReceivedFirstFrame is cleared.
                        while (__isOpen && __isReceivedFirstFrame)
                        {
                            // The one-millisecond sleep keeps the poll from spinning a core while
                            // no packet is waiting.
                            Thread.Sleep(1);
                            // This flag is read outside the lock as a cheap poll; the copy and
                            // reset happen under __lockRecvInfo so OnRecv cannot write the buffer
                            // mid-copy.
                            if (__RecvInfo.isUpdate )
                            {
                               
                                lock (__lockRecvInfo)
                                {
                                    // The buffer is cloned so parsing can run without holding
                                    // __lockRecvInfo and blocking the receive callback.
                                    recvInfo = myFunc.Clone(__RecvInfo);
                                    __RecvInfo.isUpdate = false;    
                                }
                                // The whole cloned buffer is parsed. If parsing fails, the frame
                                // is skipped and the published frames stay as they were.
                                if (PktInfo.Bytes2MotionData(recvInfo.recvBytes, ref  rmd_b, ref  rmd_rh, ref  rmd_lh))
                                {

                                    // Scaling and wrist alignment are done in Geo space, before
                                    // the conversion to the caller's world space.
                                    DataProcessing(ref rmd_b, ref rmd_rh, ref rmd_lh);
                                    if (rmd_b.isUpdate)
                                    {
                                        // The world space and facing axis are read fresh on each
                                        // frame, so a SetInitialPosition call during streaming
                                        // takes effect from the next frame.
                                        DataTransform_ToUseWorldSpace(rmd_b, ref md_b, 
                                            __InitialInfo.worldSpace_use, 
                                            __InitialInfo.face2Axis_use);
                                    }
                                    if(rmd_rh.isUpdate )
                                    {
                                        DataTransform_ToUseWorldSpace(rmd_rh, ref md_rh,
                                                                __InitialInfo.worldSpace_use,
                                                                __InitialInfo.face2Axis_use);
                                    }
                                    if (rmd_lh.isUpdate)
                                    {
                                        DataTransform_ToUseWorldSpace(rmd_lh, ref md_lh,
                                                           __InitialInfo.worldSpace_use,
                                                           __InitialInfo.face2Axis_use);
                                    }
                                    // Results are swapped in under __lockMotionData so GetMotionData
                                    // always sees whole frames; a part whose isUpdate is false keeps
                                    // its previous frame.
                                    lock (__lockMotionData)
                                    {
                                        if (rmd_b.isUpdate)
                                        {
                                            __MotionData_body = myFunc.Clone(md_b);
                                        }
                                        if (rmd_rh.isUpdate)
                                        {
                                            __MotionData_rHand = myFunc.Clone(md_rh);
                                        }
                                        if (rmd_lh.isUpdate)
                                        {
                                            __MotionData_lHand = myFunc.Clone(md_lh);
                                        }
                                    }
                                }// Bytes2MotionData(ret)
                            }//__isUpdate
                        }//while(__isOpen && __isReceivedFirstFrame)
                    }) { IsBackground = true }.Start();
                }// !__isReceivedFirstFrame
            }//recvLen > 0
        }
        
        /// <summary>
        /// 0 : Judge as no useful data, or text data carrying the initial position, which is handled here
        /// +n : Judge as useful bin data, the return value is data length
        /// </summary>
        int Judgement(byte[] recvBytes)
        {
            // A datagram no longer than the low length-byte index has no length field, so it falls
            // through to 0.
            int recvLen = recvBytes.Length;
            if (recvLen > (int)PktInfo.enum_Packet.PKT_INDEX_LENL)
            {
                // The declared length is a big-endian 16-bit field plus 6. For example, 0x01 and
                // 0x2C give 300+6 = 306, so at least 306 bytes must have arrived.
                recvLen = (ushort)((recvBytes[(int)PktInfo.enum_Packet.PKT_INDEX_LENH] << 8 | recvBytes[(int)PktInfo.enum_Packet.PKT_INDEX_LENL]) + 6);
                // A packet shorter than PKT_LEN_MIN cannot hold the header, command byte and
                // trailer, and a datagram shorter than its declared length is dropped rather than
                // read past its end.
                if (recvBytes.Length >= recvLen && recvLen >= (int)PktInfo.enum_Packet.PKT_LEN_MIN)
                {
                    // Byte 0 must be PKT_HEAD and the byte before the last PKT_TAIL; the data
                    // source byte must match the source this instance connected with, so packets
                    // for another source return 0.
                    if (recvBytes[0] == (byte)PktInfo.enum_Packet.PKT_HEAD
                        && recvBytes[recvLen - 2] == (byte)PktInfo.enum_Packet.PKT_TAIL
                        && recvBytes[(int)PktInfo.enum_Packet.PKT_INDEX_DATATYPE] == (byte)PktInfo.enum_DataType.DT_Motion
                        && recvBytes[(int)PktInfo.enum_Packet.PKT_INDEX_DATASOURCE] == (byte)__dataSource
                        )
                    {
                        // CMD_CONNECT carries the initial position and is consumed here, so it
                        // returns 0; only CMD_DATA (motion data) returns a positive length to the
                        // caller.
                        if (recvBytes[(int)PktInfo.enum_Packet.PKT_INDEX_CMD] == (byte)PktInfo.enum_CMD.CMD_CONNECT)
                        {
                            // The payload length is the total packet length minus the fixed
                            // overhead PKT_LEN_MIN.
                            int dataLen = recvLen - (int)PktInfo.enum_Packet.PKT_LEN_MIN;
                            for (int i = (int)PktInfo.enum_Packet.PKT_INDEX_ENCRYPTSTART; i < dataLen + (int)PktInfo.enum_Packet.PKT_INDEX_ENCRYPTSTART; i++)
                            {
                                // Each payload byte is XORed in place with the low 8 bits of
                                // 4i²+9i+dataLen, where i is the absolute index in the buffer. For
                                // example, i=10 and dataLen=5 give 495, which keeps 239 after the
                                // cast. This rewrites the received buffer itself.
                                recvBytes[i] = (byte)(recvBytes[i] ^ (4 * i * i + 9 * i + dataLen));
                            }
                            // The server's initial pose is parsed into the Geo Recv arrays that
                            // GetRecvInitialPosition and the hips scaling read.
                            PktInfo.Bytes2InitialPosition(recvBytes,
                                ref __InitialInfo.InitialPositionBody_Recv_Geo,
                                ref __InitialInfo.InitialPositionHandR_Recv_Geo,
                                ref __InitialInfo.InitialPositionHandL_Recv_Geo);
                            __InitialInfo.isRecvInitialPosition = true;
                            // Receiving the connect reply is what triggers the request for motion
                            // data. No motion packets are expected before this send.
                            SendRequestMotionDataCommand(__dataSource);
                        }
                        else if (recvBytes[(int)PktInfo.enum_Packet.PKT_INDEX_CMD] == (byte)PktInfo.enum_CMD.CMD_DATA)
                        {
                            // Only motion packets reach the caller, which posts recvLen bytes to
                            // the mailbox.
                            return recvLen;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs on the worker thread. It first takes over a newly staged caller pose, then rescales
        /// the hips and shifts each updated hand so its HN_Hand node sits on the matching body hand
        /// node.
        /// </summary>
        void DataProcessing(ref MocapDefinitions.RecvMotionData rmd_b, ref MocapDefinitions.RecvMotionData rmd_rh, ref MocapDefinitions.RecvMotionData rmd_lh)
        {
            if (__InitialInfo.isUpdateInputInitialPosition)
            {
                __InitialInfo.isUpdateInputInitialPosition = false;
                // Clones keep a later SetInitialPosition call from rewriting the arrays the
                // scaling reads.
                __InitialInfo.InitialPositionBody_Input_Geo = myFunc.Clone(__initialPositionBody_Input_Geo);
                __InitialInfo.InitialPositionHandR_Input_Geo = myFunc.Clone(__initialPositionHandR_Input_Geo);
                __InitialInfo.InitialPositionHandL_Input_Geo = myFunc.Clone(__initialPositionHandL_Input_Geo);
            }
            if (rmd_b.isUpdate)
            {
                if (__InitialInfo.isRecvInitialPosition)
                {
                    double ratio = 1;
                    // The scale reference is the vertical (index 2) distance between body nodes 0
                    // and 4 in the server's initial pose; below 0.00001 the ratio stays 1 to avoid
                    // dividing by near zero, and so it does while the user has set no body pose.
                    double authorityLen = Math.Abs(__InitialInfo.InitialPositionBody_Recv_Geo[(int)_BodyNodes_.BN_Hips][2] - __InitialInfo.InitialPositionBody_Recv_Geo[(int)_BodyNodes_.BN_RightToe][2]);
                    // For example, a server hips-to-toe height of 0.9 and a caller height of 1.8
                    // give ratio 2, so hips (0.1, 0.2, 0.9) become (0.2, 0.4, 1.8).
                    if (authorityLen > 0.00001 && __InitialInfo.modelType == enum_ModelType.NUT_BODY)
                    {
                        ratio = Math.Abs(__InitialInfo.InitialPositionBody_Input_Geo[(int)_BodyNodes_.BN_Hips][2] - __InitialInfo.InitialPositionBody_Input_Geo[(int)_BodyNodes_.BN_RightToe][2])
                                    / authorityLen;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        // Only the hips node is scaled. All other body nodes keep the values they
                        // were parsed with.
                        rmd_b.position[(int)_BodyNodes_.BN_Hips][i] = ratio * rmd_b.position[(int)_BodyNodes_.BN_Hips][i];
                    }
                }
                // Hands are moved only inside this body-updated branch, so a packet carrying hands
                // without a body leaves the hands in their own coordinates.
                if (rmd_rh.isUpdate)
                {
                    // The offset is body hand minus hand root. For example, a body RightHand at
                    // (1, 0, 1) and HN_Hand at (0.2, 0, 0.3) give (0.8, 0, 0.7), which is added to
                    // all 20 nodes, so HN_Hand lands on (1, 0, 1).
                    double[] wrist = { rmd_b.position[(int)_BodyNodes_.BN_RightHand][0] - rmd_rh.position[(int)_HandNodes_.HN_Hand][0], 
                                       rmd_b.position[(int)_BodyNodes_.BN_RightHand][1] - rmd_rh.position[(int)_HandNodes_.HN_Hand][1], 
                                       rmd_b.position[(int)_BodyNodes_.BN_RightHand][2] - rmd_rh.position[(int)_HandNodes_.HN_Hand][2] };
                    for (int i = 0; i < NODES_HAND; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            rmd_rh.position[i][j] += wrist[j];
                        }
                    }

                }
                if (rmd_lh.isUpdate)
                {
                    // The same wrist alignment for the left hand, using the body's left-hand node.
                    double[] wrist = { rmd_b.position[(int)_BodyNodes_.BN_LeftHand][0] - rmd_lh.position[(int)_HandNodes_.HN_Hand][0], 
                                       rmd_b.position[(int)_BodyNodes_.BN_LeftHand][1] - rmd_lh.position[(int)_HandNodes_.HN_Hand][1], 
                                       rmd_b.position[(int)_BodyNodes_.BN_LeftHand][2] - rmd_lh.position[(int)_HandNodes_.HN_Hand][2] };
                    for (int i = 0; i < NODES_HAND; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            rmd_lh.position[i][j] += wrist[j];
                        }
                    }

                }
            }
        }

        /// <summary>
        /// PktInfo builds the command for this data source. An empty buffer means no command, and
        /// the method returns false without sending; otherwise it returns the wrapper's send
        /// result.
        /// </summary>
        bool SendConnectCommand(enum_DataSource dataSource)
        {
            byte[] buffer = PktInfo.GetCommand(PktInfo.enum_CMD.CMD_CONNECT, dataSource);
            if (buffer.Length != 0)
            {
                return __udp.Send(__InitialInfo.dst_ip, __InitialInfo.dst_port, buffer);
            }
            return false;
        }
        /// <summary>
        /// Sent from Judgement once the connect reply has been handled, to ask the server for the
        /// motion stream.
        /// </summary>
        bool SendRequestMotionDataCommand(enum_DataSource dataSource)
        {
            byte[] buffer = PktInfo.GetCommand(PktInfo.enum_CMD.CMD_DATA, dataSource);

            if (buffer.Length != 0)
            {
                return __udp.Send(__InitialInfo.dst_ip, __InitialInfo.dst_port, buffer);
            }
            return false;
        }
        /// <summary>
        /// Sent by DisConnect before the socket closes.
        /// </summary>
        bool SendBreakMotionDataCommand(enum_DataSource dataSource)
        {
            byte[] buffer = PktInfo.GetCommand(PktInfo.enum_CMD.CMD_DISCONNECT, dataSource);
            if (buffer.Length != 0)
            {
                return __udp.Send(__InitialInfo.dst_ip, __InitialInfo.dst_port, buffer);
            }
            return false;
        }

        /// <summary>
        /// A row of length 3 is treated as a position and any other length as a quaternion. In Geo
        /// space, or any space other than Unity or UE4, the values are copied as floats and the
        /// facing axis is not used.
        /// </summary>
        void Geo2Other(double[] geo, ref float[] other, _WorldSpace_ worldSpace, SpaceChange.enum_Face2Axis face2Axis)
        {
            if (worldSpace == _WorldSpace_.WS_Unity)
            {
                if (geo.Length == 3)
                {
                    SpaceChange.CoordinateGeo2Unity(geo, ref other, face2Axis);
                }
                else
                {
                    SpaceChange.QuatGeo2Unity(geo, ref other, face2Axis);
                }
            }
            else if (worldSpace == _WorldSpace_.WS_UE4)
            {
                if (geo.Length == 3)
                {
                    SpaceChange.CoordinateGeo2UE4(geo, ref other, face2Axis);
                }
                else
                {
                    SpaceChange.QuatGeo2UE4(geo, ref other, face2Axis);
                }
            }
            else
            {
                myFunc.D2F(ref other, geo);
            }
        }
        /// <summary>
        /// The inverse of Geo2Other, with the same rule: length 3 takes the position path and any
        /// other length the quaternion path. Other spaces get a plain float-to-double copy.
        /// </summary>
        void Other2Geo(float[] other, ref double[] geo, _WorldSpace_ worldSpace, SpaceChange.enum_Face2Axis face2Axis)
        {
            if (worldSpace == _WorldSpace_.WS_Unity)
            {
                if (other.Length == 3)
                {
                    SpaceChange.CoordinateUnity2Geo(other, ref geo, face2Axis);
                }
                else
                {
                    SpaceChange.QuatUnity2Geo(other, ref geo, face2Axis);
                }
            }
            else if (worldSpace == _WorldSpace_.WS_UE4)
            {
                if (other.Length == 3)
                {
                    SpaceChange.CoordinateUE42Geo(other, ref geo, face2Axis);
                }
                else
                {
                    SpaceChange.QuatUE42Geo(other, ref geo, face2Axis);
                }
            }
            else
            {
                myFunc.F2D(ref geo, other);
            }
        }
        /// <summary>
        /// Judges the facing axis from the horizontal RightFoot-to-RightToe direction, then
        /// converts all 23 body rows into Geo space with it. An unknown world space returns false
        /// and leaves both outputs untouched.
        /// </summary>
        bool JudgeInitialModelPoseAndFace2Axis(_WorldSpace_ worldSpace, float[][] initial_Body, ref double[][] initial_Body_Geo_out, ref SpaceChange.enum_Face2Axis face2Axis_out)
        {
            if (worldSpace == _WorldSpace_.WS_Unity)
            {
                // The larger horizontal component picks the axis, and its sign picks the
                // direction. For example, an x difference of 0.03 against a z difference of 0.2
                // picks z, and a toe z above the foot z gives FACE_PZ. A tie goes to z.
                if (Math.Abs(initial_Body[(int)_BodyNodes_.BN_RightToe][0] - initial_Body[(int)_BodyNodes_.BN_RightFoot][0]) > Math.Abs(initial_Body[(int)_BodyNodes_.BN_RightToe][2] - initial_Body[(int)_BodyNodes_.BN_RightFoot][2]))
                {
                    if (initial_Body[(int)_BodyNodes_.BN_RightToe][0] > initial_Body[(int)_BodyNodes_.BN_RightFoot][0])
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PX;
                    }
                    else
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NX;
                    }
                }
                else
                {
                    if (initial_Body[(int)_BodyNodes_.BN_RightToe][2] > initial_Body[(int)_BodyNodes_.BN_RightFoot][2])
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PZ;
                    }
                    else
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NZ;
                    }
                }
            }
            else if (worldSpace == _WorldSpace_.WS_UE4)
            {
                // UE4 uses x and y as its horizontal pair, with the same larger-component and sign
                // rule as Unity.
                if (Math.Abs(initial_Body[(int)_BodyNodes_.BN_RightToe][0] - initial_Body[(int)_BodyNodes_.BN_RightFoot][0]) > Math.Abs(initial_Body[(int)_BodyNodes_.BN_RightToe][1] - initial_Body[(int)_BodyNodes_.BN_RightFoot][1]))
                {
                    if (initial_Body[(int)_BodyNodes_.BN_RightToe][0] > initial_Body[(int)_BodyNodes_.BN_RightFoot][0])
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PX;
                    }
                    else
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NX;
                    }
                }
                else
                {
                    if (initial_Body[(int)_BodyNodes_.BN_RightToe][1] > initial_Body[(int)_BodyNodes_.BN_RightFoot][1])
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PY;
                    }
                    else
                    {
                        face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NY;
                    }
                }
            }
            else if (worldSpace == _WorldSpace_.WS_Geo)
            {
                // Geo input always uses FACE_PY.
                face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PY;
            }
            else
            {

                return false;
            }

            //Transform input initial position to geo coordinate.
            {
                for (int i = 0; i < NODES_BODY; i++)
                {
                    Other2Geo(initial_Body[i], ref initial_Body_Geo_out[i],
                    worldSpace, face2Axis_out);
                }
            }
            return true;
        }
        /// <summary>
        /// Judges each hand's pointing direction from MiddleFinger1 to MiddleFinger3 with the same
        /// larger-component and sign rule, maps the pair to one facing axis, and converts both
        /// hands into Geo space. Pairs not in the table return false and leave the outputs
        /// untouched.
        /// </summary>
        bool JudgeInitialModelPoseAndFace2Axis(_WorldSpace_ worldSpace, 
            float[][] initial_rHand, float[][] initial_lHand, 
            ref double[][] InitialPosition_RHGeo_out, ref double[][] InitialPosition_LHGeo_out, 
            ref SpaceChange.enum_Face2Axis face2Axis_out)
        {
            if (worldSpace == _WorldSpace_.WS_Unity)
            {
                SpaceChange.enum_Face2Axis face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_PX;
                SpaceChange.enum_Face2Axis face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_PX;
                if (Math.Abs(initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][0] - initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][0]) > Math.Abs(initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][2] - initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][2]))
                {
                    if (initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][0] > initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][0])
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_PX;
                    }
                    else
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_NX;
                    }
                }
                else
                {
                    if (initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][2] > initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][2])
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_PZ;
                    }
                    else
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_NZ;
                    }
                }

                if (Math.Abs(initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][0] - initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][0]) > Math.Abs(initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][2] - initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][2]))
                {
                    if (initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][0] > initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][0])
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_PX;
                    }
                    else
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_NX;
                    }
                }
                else
                {
                    if (initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][2] > initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][2])
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_PZ;
                    }
                    else
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_NZ;
                    }
                }
                //compare left hand with right one by one.
                if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PX;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NX;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PZ;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NZ;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PZ && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PZ)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PZ;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NZ && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NZ)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NZ;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PZ && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NZ)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NX;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NZ && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PZ)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PX;
                }
                else
                {
                    return false;
                }
            }
            else if (worldSpace == _WorldSpace_.WS_UE4)
            {
                SpaceChange.enum_Face2Axis face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_PX;
                SpaceChange.enum_Face2Axis face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_PX;
                if (Math.Abs(initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][0] - initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][0]) > Math.Abs(initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][1] - initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][1]))
                {
                    if (initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][0] > initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][0])
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_PX;
                    }
                    else
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_NX;
                    }
                }
                else
                {
                    if (initial_rHand[(int)_HandNodes_.HN_MiddleFinger3][1] > initial_rHand[(int)_HandNodes_.HN_MiddleFinger1][1])
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_PY;
                    }
                    else
                    {
                        face2Axis_rh = SpaceChange.enum_Face2Axis.FACE_NY;
                    }
                }

                if (Math.Abs(initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][0] - initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][0]) > Math.Abs(initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][1] - initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][1]))
                {
                    if (initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][0] > initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][0])
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_PX;
                    }
                    else
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_NX;
                    }
                }
                else
                {
                    if (initial_lHand[(int)_HandNodes_.HN_MiddleFinger3][1] > initial_lHand[(int)_HandNodes_.HN_MiddleFinger1][1])
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_PY;
                    }
                    else
                    {
                        face2Axis_lh = SpaceChange.enum_Face2Axis.FACE_NY;
                    }
                }
                //compare left hand with right one by one.
                if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PX;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NX;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NY;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NX && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PX)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PY;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PY && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PY)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PY;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NY && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NY)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NY;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_PY && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_NY)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PX;
                }
                else if (face2Axis_rh == SpaceChange.enum_Face2Axis.FACE_NY && face2Axis_lh == SpaceChange.enum_Face2Axis.FACE_PY)
                {
                    face2Axis_out = SpaceChange.enum_Face2Axis.FACE_NX;
                }
                else
                {
                    return false;
                }
            }
            else if (worldSpace == _WorldSpace_.WS_Geo)
            {
                face2Axis_out = SpaceChange.enum_Face2Axis.FACE_PY;
            }
            else
            {
                return false;
            }

            //Transform input initial position to geo coordinate.
            if (worldSpace == _WorldSpace_.WS_Unity)
            {
                for (int i = 0; i < NODES_HAND; i++)
                {
                    SpaceChange.CoordinateUnity2Geo(initial_rHand[i], ref InitialPosition_RHGeo_out[i], face2Axis_out);
                    SpaceChange.CoordinateUnity2Geo(initial_lHand[i], ref InitialPosition_LHGeo_out[i], face2Axis_out);
                }
            }
            else if (worldSpace == _WorldSpace_.WS_UE4)
            {
                for (int i = 0; i < NODES_HAND; i++)
                {
                    SpaceChange.CoordinateUE42Geo(initial_rHand[i], ref InitialPosition_RHGeo_out[i], face2Axis_out);
                    SpaceChange.CoordinateUE42Geo(initial_lHand[i], ref InitialPosition_LHGeo_out[i], face2Axis_out);
                }
            }
            else
            {
                worldSpace = _WorldSpace_.WS_Geo;
                // Geo input is copied whole into both output arrays without any axis change.
                myFunc.F2D(ref InitialPosition_RHGeo_out, initial_rHand);
                myFunc.F2D(ref InitialPosition_LHGeo_out, initial_lHand);
            }
            return true;
        }
        /// <summary>
        /// Copies the frame header and converts each node's position and quaternion from Geo into
        /// the given world space. The node count comes from the quaternion array.
        /// </summary>
        void DataTransform_ToUseWorldSpace(MocapDefinitions.RecvMotionData rmd, ref MocapDefinitions.MotionData md,
             _WorldSpace_ worldSpace, SpaceChange.enum_Face2Axis face2Axis)
        {
            md.isUpdate = rmd.isUpdate;
            md.frameIndex = rmd.frameIndex;
            // The battery value is narrowed to float and the frequency is truncated to int.
            md.devicePower = (float)rmd.batteryPower;
            md.frequency = (int)rmd.frequency;
            md.sensorState = myFunc.Clone(rmd.sensorState);
            for (int i = 0, num_node = rmd.quat_nb.Length; i < num_node; i++)
            {
                Geo2Other(rmd.position[i], ref md.position[i], worldSpace, face2Axis);
                Geo2Other(rmd.quat_nb[i], ref md.quaternion[i], worldSpace, face2Axis);
            }
        }
        /// <summary>
        /// Only node 0's position is exported, as rootPosition, while every quaternion is exported.
        /// Clones keep the caller's structure independent of the frames the worker publishes later.
        /// </summary>
        void DataTransform_ToOut(MocapDefinitions.MotionData md, ref _MotionData_ _md_)
        {
            _md_.isUpdate = md.isUpdate;
            _md_.frameIndex = md.frameIndex;
            _md_.devicePower = md.devicePower;
            _md_.frequency = md.frequency;
            _md_.sensorState = myFunc.Clone(md.sensorState);
            _md_.rootPosition = myFunc.Clone(md.position[0]);
            _md_.quaternion = myFunc.Clone(md.quaternion);
        }
        #endregion-----
        #endregion-----------------------
    }
}
