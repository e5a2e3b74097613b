/*
 * Builds fixed request packets and parses incoming motion-capture packets into caller-owned arrays
 * and records. Both public parsers check the minimum length, the command byte at index 6 and the
 * source byte at index 4. They then read the big-endian 16-bit length from bytes 2 and 3 and
 * reject packets whose declared length is too small, before reading the payload from index 7 on.
 * Payload values are signed big-endian shorts or single bytes, scaled by the struct_DC constants.
 * Bytes2MotionData hands body packets to one parser, and hand packets to two hand parses that
 * share one running offset, so the first hand block fills motionData_rh and the second fills
 * motionData_lh.
 */
namespace ZenvoNex
{
    /// <summary>
    /// Bytes2InitialPosition uses BN_LeftHand + 1 = 23 as its body node count, so this order fixes
    /// where each joint's three position values sit in the payload, at 6 bytes per joint.
    /// </summary>
    public enum _BodyNodes_
    {
        BN_Hips = 0,
        BN_RightUpperLeg,
        BN_RightLowerLeg,
        BN_RightFoot,
        BN_RightToe,
        BN_LeftUpperLeg,
        BN_LeftLowerLeg,
        BN_LeftFoot,
        BN_LeftToe,
        BN_Spine,
        BN_Spine1,
        BN_Spine2,
        BN_Spine3,
        BN_Neck,
        BN_Head,
        BN_RightShoulder,
        BN_RightUpperArm,
        BN_RightLowerArm,
        BN_RightHand,
        BN_LeftShoulder,
        BN_LeftUpperArm,
        BN_LeftLowerArm,
        BN_LeftHand
    }

    /// <summary>
    /// The values run from 0 to 19, and Bytes2InitialPosition reads HN_PinkyFinger3 + 1 = 20
    /// entries per hand in this order.
    /// </summary>
    public enum _HandNodes_
    {
        HN_Hand = 0,
        HN_ThumbFinger,
        HN_ThumbFinger1,
        HN_ThumbFinger2,
        HN_IndexFinger,
        HN_IndexFinger1,
        HN_IndexFinger2,
        HN_IndexFinger3,
        HN_MiddleFinger,
        HN_MiddleFinger1,
        HN_MiddleFinger2,
        HN_MiddleFinger3,
        HN_RingFinger,
        HN_RingFinger1,
        HN_RingFinger2,
        HN_RingFinger3,
        HN_PinkyFinger,
        HN_PinkyFinger1,
        HN_PinkyFinger2,
        HN_PinkyFinger3
    }

    public enum _WorldSpace_
    {
        WS_Geo = 0,
        WS_Unity,
        WS_UE4,
    }

    /// <summary>
    /// The motion parsers cast one payload byte per node straight into this type, so a byte above 4
    /// is kept as an unnamed value rather than rejected.
    /// </summary>
    public enum _SensorState_
    {
        SS_NONE = 0,	//无状态
        SS_Well,		//正常
        SS_NoData,		//无数据
        SS_UnReady,		//未初始化
        SS_BadMag,		//磁
    }

    class PktInfo
    {
        // 数据包状态定义
        public enum enum_Packet
        {
            /// <summary>
            /// Byte positions (2 to 7) and marker values (0xFA, 0xFB) share this enum; the minimum
            /// of 9 lets both parsers read indexes 2 to 6 without running past the array.
            /// </summary>
            PKT_LEN_MIN = 9,            //数据包的最小长度
            PKT_INDEX_LENH = 2,         //数据包长度高八位字节位置
            PKT_INDEX_LENL = 3,         //数据包长度低八位字节位置
            PKT_INDEX_DATASOURCE = 4,   //数据类型字节位置（手或身体）                      
            PKT_INDEX_DATATYPE = 5,     //数据包类型字节位置    
            PKT_INDEX_CMD = 6,			//命令类型
            PKT_INDEX_ENCRYPTSTART = 7, //加密起始字节位置
            PKT_HEAD = 0xFA,             //数据包头部
            PKT_TAIL = 0xFB              //数据包尾部
        };

        // 命令定义
        public enum enum_CMD
        {
            /// <summary>
            /// These values are stored at byte index 6. Bytes2InitialPosition accepts only
            /// CMD_CONNECT packets, and Bytes2MotionData accepts only CMD_DATA packets.
            /// </summary>
            CMD_CONNECT = 0xA0,			// 连接服务端
            CMD_DISCONNECT = 0xA1,      // 断开服务端
            CMD_DATA = 0xA2				// 服务端发送的骨骼动作数据   
        }

        // 数据类型定义
        public enum enum_DataType
        {
            /*0x00 -->错误数据*/
            DT_NONE = 0x00,

            /*0x03 -->转换数据Index对应(动作捕捉数据)*/
            DT_Motion = 0x03
        };

        // motion数据缩放比例
        private struct struct_DC
        {
            /// <summary>
            /// Raw shorts are multiplied by these factors, so a quaternion component spans about
            /// ±3.2767, a position spans ±32.767, and a battery byte of 85 reads as 0.85.
            /// </summary>
            public const double DC_QUAT = 0.0001;       // 四元数放大因子（四元数）
            public const double DC_POSITION = 0.001;    // 位置坐标放大因子（位置数据）
            public const double DC_POWER = 0.01;        // 电池电量放大因子（电池电量）
        }

        /**
         * @brief Get　Command
         * @param cmd 命令
         *            dataSource 数据
         * @return byte[]中存储对应cmd，dataSource的控制命令
         */
        public static byte[] GetCommand(enum_CMD cmd, enum_DataSource dataSource)
        {
            // One of six fixed byte sequences is picked by command and data source. Any other pair
            // leaves bytes null until the check below.
            byte[] bytes = null;
            if (cmd == enum_CMD.CMD_CONNECT)
            {
                if (dataSource == enum_DataSource.DS_Body)
                {
                    bytes = new byte[] { 0xFA, 0x00, 0x00, 0x0B, 0x01, 0x03, 0xA0, 0x75, 0xF5, 0x87, 0x43, 0xA3, 0xA9, 0x25, 0x9A, 0xFB, 0xE3 };
                }
                else if (dataSource == enum_DataSource.DS_Hands)
                {
                    bytes = new byte[] { 0xFA, 0x00, 0x00, 0x0B, 0x02, 0x03, 0xA0, 0x75, 0xF5, 0x87, 0x43, 0xA3, 0xA9, 0x25, 0x9A, 0xFB, 0xE4 };
                }
            }
            else if (cmd == enum_CMD.CMD_DATA)
            {
                if (dataSource == enum_DataSource.DS_Body)
                {
                    bytes = new byte[] { 0xFA, 0x00, 0x00, 0x0B, 0x01, 0x03, 0xA2, 0x75, 0xF5, 0x87, 0x43, 0xA3, 0xA9, 0x25, 0x9A, 0xFB, 0xE5 };
                }
                else if (dataSource == enum_DataSource.DS_Hands)
                {
                    bytes = new byte[] { 0xFA, 0x00, 0x00, 0x0B, 0x02, 0x03, 0xA2, 0x75, 0xF5, 0x87, 0x43, 0xA3, 0xA9, 0x25, 0x9A, 0xFB, 0xE6 };
                }
            }
            else if (cmd == enum_CMD.CMD_DISCONNECT)
            {
                if (dataSource == enum_DataSource.DS_Body)
                {
                    // The disconnect packets are 9 bytes long, against 17 bytes for the connect
                    // and data packets.
                    bytes = new byte[] { 0xFA, 0x00, 0x00, 0x03, 0x01, 0x11, 0xA1, 0xFB, 0xD8 };
                }
                else if (dataSource == enum_DataSource.DS_Hands)
                {
                    bytes = new byte[] { 0xFA, 0x00, 0x00, 0x03, 0x02, 0x11, 0xA1, 0xFB, 0xD9 };
                }
            }
            // An empty array, never null, is returned for an unsupported cmd/dataSource pair, so
            // callers can test Length == 0.
            if (bytes == null)
            {
                bytes = new byte[] { };
            }
            return bytes;
        }

        /**
         * @brief 解析initialPosition数据
         * @param bytes
         *        initialPosition_body
         *        initialPosition_rHand
         *        initialPosition_lHand
         * @return 返回状态标识是否为initialPosition数据
         */
        public static bool Bytes2InitialPosition(byte[] bytes, ref double[][] initialPosition_body, ref double[][] initialPosition_rHand, ref double[][] initialPosition_lHand)
        {
            // 判断是否为initialPosition数据
            if (bytes == null || bytes.Length < (int)enum_Packet.PKT_LEN_MIN) return false;
            // Only the command byte is tested here; unlike Bytes2MotionData, the data type byte at
            // index 5 is not consulted.
            if (bytes[(int)enum_Packet.PKT_INDEX_CMD] != (byte)enum_CMD.CMD_CONNECT) return false;
            if (bytes[(int)enum_Packet.PKT_INDEX_DATASOURCE] == (byte)enum_DataSource.DS_Body)
            {
                // The declared length is bytes[2] << 8 | bytes[3]. For example, 0x00 and 0x8A give
                // 138, the minimum, which equals 23 nodes × 3 axes × 2 bytes.
                if ((bytes[(int)enum_Packet.PKT_INDEX_LENH] << 8 | bytes[(int)enum_Packet.PKT_INDEX_LENL]) < 138) return false;
                // The array itself must also hold the whole payload, 7 + 23 × 6 = 145 bytes,
                // because the declared length alone does not guarantee that.
                if (bytes.Length < (int)enum_Packet.PKT_INDEX_ENCRYPTSTART + (((byte)_BodyNodes_.BN_LeftHand + 1) * 3 * 2)) return false;
                int index = (int)enum_Packet.PKT_INDEX_ENCRYPTSTART;
                // Joint i starts at 7 + 6i, and each axis is a signed big-endian short times
                // 0.001. The (short) cast makes 0xFF, 0x38 read as -200, which gives -0.2. Every
                // initialPosition_body row must already exist with at least 3 elements, because
                // nothing is allocated here.
                for (int i = 0; i < ((byte)_BodyNodes_.BN_LeftHand + 1); i++)
                {
                    initialPosition_body[i][0] = ((short)(bytes[index + i * 3 * 2 + 0 * 2] << 8 | bytes[index + i * 3 * 2 + 0 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_body[i][1] = ((short)(bytes[index + i * 3 * 2 + 1 * 2] << 8 | bytes[index + i * 3 * 2 + 1 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_body[i][2] = ((short)(bytes[index + i * 3 * 2 + 2 * 2] << 8 | bytes[index + i * 3 * 2 + 2 * 2 + 1])) * struct_DC.DC_POSITION;
                }
            }
            else if (bytes[(int)enum_Packet.PKT_INDEX_DATASOURCE] == (byte)enum_DataSource.DS_Hands)
            {
                if ((bytes[(int)enum_Packet.PKT_INDEX_LENH] << 8 | bytes[(int)enum_Packet.PKT_INDEX_LENL]) < 138) return false;
                // Both hand blocks must fit. The left block begins NODES_HAND × 6 bytes after the
                // right one, and 20 joints × 6 = 120 bytes are read from it.
                if (bytes.Length < (int)enum_Packet.PKT_INDEX_ENCRYPTSTART + MocapDefinitions.NODES_HAND * 6 + (((byte)_HandNodes_.HN_PinkyFinger3 + 1) * 3 * 2)) return false;
                int index = (int)enum_Packet.PKT_INDEX_ENCRYPTSTART;
                int rIndex = index;
                // Both hands are read in the same loop from two blocks laid back to back; rIndex
                // and lIndex stay fixed and only i moves.
                int lIndex = index + MocapDefinitions.NODES_HAND * 6;
                for (int i = 0; i < ((byte)_HandNodes_.HN_PinkyFinger3) + 1; i++)
                {
                    initialPosition_rHand[i][0] = ((short)(bytes[rIndex + i * 3 * 2 + 0 * 2] << 8 | bytes[rIndex + i * 3 * 2 + 0 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_rHand[i][1] = ((short)(bytes[rIndex + i * 3 * 2 + 1 * 2] << 8 | bytes[rIndex + i * 3 * 2 + 1 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_rHand[i][2] = ((short)(bytes[rIndex + i * 3 * 2 + 2 * 2] << 8 | bytes[rIndex + i * 3 * 2 + 2 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_lHand[i][0] = ((short)(bytes[lIndex + i * 3 * 2 + 0 * 2] << 8 | bytes[lIndex + i * 3 * 2 + 0 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_lHand[i][1] = ((short)(bytes[lIndex + i * 3 * 2 + 1 * 2] << 8 | bytes[lIndex + i * 3 * 2 + 1 * 2 + 1])) * struct_DC.DC_POSITION;
                    initialPosition_lHand[i][2] = ((short)(bytes[lIndex + i * 3 * 2 + 2 * 2] << 8 | bytes[lIndex + i * 3 * 2 + 2 * 2 + 1])) * struct_DC.DC_POSITION;
                }
            }
            else
            {
                // enum_DataSource数据异常
                return false;
            }
            // True means one branch filled its arrays, and the arrays for the other source are
            // left as they were.
            return true;
        }

        /**
         * @brief 解析motion数据
         * @param bytes
         *        motionData_b
         *        motionData_rh
         *        motionData_lh
         * @return 返回状态标识是否为motion数据
         */
        public static bool Bytes2MotionData(byte[] bytes, ref MocapDefinitions.RecvMotionData motionData_b, ref MocapDefinitions.RecvMotionData motionData_rh, ref MocapDefinitions.RecvMotionData motionData_lh)
        {
            // 判断是否为motion数据
            if (bytes == null || bytes.Length < (int)enum_Packet.PKT_LEN_MIN)
            {
                return false;
            }
            // The command must be CMD_DATA at index 6 and the data type must be DT_Motion at index
            // 5. A packet rejected here or above returns before the isUpdate flags are touched, so
            // they keep their previous values.
            if (bytes[(int)enum_Packet.PKT_INDEX_CMD] != (byte)enum_CMD.CMD_DATA || bytes[(int)enum_Packet.PKT_INDEX_DATATYPE] != (byte)enum_DataType.DT_Motion)
            {
                return false;
            }
            // All three records are cleared first, so a later false return, or a packet that fills
            // only some records, leaves the untouched records marked as not updated.
            motionData_b.isUpdate = false;
            motionData_rh.isUpdate = false;
            motionData_lh.isUpdate = false;
            if (bytes[(int)enum_Packet.PKT_INDEX_DATASOURCE] == (byte)enum_DataSource.DS_Body)
            {
                if ((bytes[(int)enum_Packet.PKT_INDEX_LENH] << 8 | bytes[(int)enum_Packet.PKT_INDEX_LENL]) < 184) return false;
                // The array must hold 12 + 15 × NODES_BODY bytes, which is exactly what
                // Bytes2MotionData_Body reads. That is 7 header bytes and 4 status bytes, then per
                // node one state byte, 8 quaternion bytes and 6 position bytes, plus a final zupt
                // byte.
                if (bytes.Length < 7 + 4 + MocapDefinitions.NODES_BODY + MocapDefinitions.NODES_BODY * 4 * 2 + MocapDefinitions.NODES_BODY * 3 * 2 + 1) return false;

                Bytes2MotionData_Body(bytes, ref motionData_b);
            }
            else if (bytes[(int)enum_Packet.PKT_INDEX_DATASOURCE] == (byte)enum_DataSource.DS_Hands)
            {
                // Only the declared length is checked here; each Bytes2MotionData_Hand call checks
                // the array size itself before reading a full block.
                if ((bytes[(int)enum_Packet.PKT_INDEX_LENH] << 8 | bytes[(int)enum_Packet.PKT_INDEX_LENL]) < 160) return false;

                // The offset is passed by reference, so the second call starts where the first one
                // stopped; swapping the two calls would swap the hands.
                int offset = 7;
                Bytes2MotionData_Hand(bytes, ref offset, ref motionData_rh);
                Bytes2MotionData_Hand(bytes, ref offset, ref motionData_lh);
            }
            else
            {
                // 数据类型异常
                return false;
            }
            return true;
        }

        /**
         * @brief 解析motion(身体动作捕捉)数据
         * @param bytes
         *        motionData
         * @return none
         */
        private static void Bytes2MotionData_Body(byte[] bytes, ref MocapDefinitions.RecvMotionData motionData)
        {
            // The layout from index 7 is the update flag, frame index, battery and frequency
            // bytes. Then come NODES_BODY state bytes, NODES_BODY × 8 quaternion bytes, NODES_BODY
            // × 6 position bytes and one zupt byte. The caller has already checked the length, and
            // motionData's arrays must already be sized for NODES_BODY nodes.
            int offset = 7;
            // 是否有数据更新
            if (bytes[offset] == 0x01)
            {
                // Only the exact value 0x01 counts as an update; any other byte clears the flag.
                motionData.isUpdate = true;
            }
            else
            {
                motionData.isUpdate = false;
            }
            offset++;
            // 序列帧号
            motionData.frameIndex = bytes[offset];
            offset++;
            // 手套电池电量
            motionData.batteryPower = bytes[offset] * struct_DC.DC_POWER;
            offset++;
            // 数据输出频率
            motionData.frequency = bytes[offset];
            offset++;

            // 传感器状态
            for (int i = 0; i < MocapDefinitions.NODES_BODY; i++)
            {
                // The state bytes are cast one per node, in node order.
                motionData.sensorState[i] = (_SensorState_)bytes[offset + i];
            }
            offset += MocapDefinitions.NODES_BODY;

            // 四元数
            for (int i = 0; i < MocapDefinitions.NODES_BODY; i++)
            {
                // Node i's quaternion takes 8 bytes at offset + 8i, and each component is a signed
                // big-endian short times 0.0001. So 0x27, 0x10 gives 1.0 and 0xD8, 0xF0 gives
                // -1.0.
                for (int j = 0; j < 4; j++)
                {
                    //q(short) >> (w(0), x(1), y(2), z(3))
                    motionData.quat_nb[i][j] = ((short)(bytes[offset + i * 8 + j * 2] << 8 | bytes[offset + i * 8 + j * 2 + 1])) * struct_DC.DC_QUAT;
                }
            }
            offset += MocapDefinitions.NODES_BODY * 4 * 2;

            // 位移
            for (int i = 0; i < MocapDefinitions.NODES_BODY; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Node i's position takes 6 bytes at offset + 6i in x, y, z order, scaled by
                    // 0.001.
                    motionData.position[i][j] = ((short)(bytes[offset + i * 3 * 2 + j * 2] << 8 | bytes[offset + i * 3 * 2 + j * 2 + 1])) * struct_DC.DC_POSITION;
                }
            }
            // The offset is now 11 + 15 × NODES_BODY, which is the last index the caller's length
            // check covers.
            offset += MocapDefinitions.NODES_BODY * 3 * 2;

            // zupt结果
            motionData.zuptResult = (MocapDefinitions.enum_ZuptResult)bytes[offset];
        }

        /**
         * @brief 解析motion(手部动作捕捉)数据
         * @param bytes
         *        motionData
         * @return none
         */
        private static void Bytes2MotionData_Hand(byte[] bytes, ref int offset, ref MocapDefinitions.RecvMotionData motionData)
        {
            // 数据源

            offset = offset + 1;
            // The first byte of each hand block is skipped before the update flag is read. Running
            // off the end marks the hand as not updated and still advances the offset, so a
            // following call also lands in this branch.
            if (offset >= bytes.Length)
            {
                motionData.isUpdate = false;
                offset = offset + 1;
                return;
            }
            // 是否有数据更新
            if (bytes[offset] == 0x01)
            {
                motionData.isUpdate = true;
            }
            else
            {
                motionData.isUpdate = false;
                // A hand without new data takes only two bytes, the skipped byte and the flag, so
                // the next block starts right after the flag.
                offset = offset + 1;
                // 如果数据无更新则直接退出解析
                return;
            }
            // An updated block needs 4 status bytes plus 15 bytes per node after the flag. If the
            // array is shorter, the hand is marked not updated and the offset jumps to the end,
            // which sends the next hand straight to the out-of-range branch.
            if (bytes.Length < offset + 1 + 3 + MocapDefinitions.NODES_HAND + MocapDefinitions.NODES_HAND * 4 * 2 + MocapDefinitions.NODES_HAND * 3 * 2)
            {
                motionData.isUpdate = false;
                offset = bytes.Length;
                return;
            }
            // From here the layout matches the body block (frame index, battery, frequency,
            // states, quaternions, positions), but with NODES_HAND nodes and no trailing zupt
            // byte.
            offset = offset + 1;
            // 序列帧号
            motionData.frameIndex = bytes[offset];
            offset = offset + 1;
            // 手套电池电量
            motionData.batteryPower = bytes[offset] * struct_DC.DC_POWER;
            offset = offset + 1;
            // 数据输出频率
            motionData.frequency = bytes[offset];
            offset = offset + 1;

            // 传感器状态
            for (int i = 0; i < MocapDefinitions.NODES_HAND; i++)
            {
                motionData.sensorState[i] = (_SensorState_)bytes[offset + i];
            }
            offset = offset + MocapDefinitions.NODES_HAND;

            for (int i = 0; i < MocapDefinitions.NODES_HAND; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    //q(short) >> (w(0), x(1), y(2), z(3))
                    motionData.quat_nb[i][j] = ((short)(bytes[offset + i * 8 + j * 2] << 8 | bytes[offset + i * 8 + j * 2 + 1])) * struct_DC.DC_QUAT;
                }
            }
            offset = offset + MocapDefinitions.NODES_HAND * 4 * 2;

            for (int i = 0; i < MocapDefinitions.NODES_HAND; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    motionData.position[i][j] = ((short)(bytes[offset + i * 3 * 2 + j * 2] << 8 | bytes[offset + i * 3 * 2 + j * 2 + 1])) * struct_DC.DC_POSITION;
                }
            }
            // The offset now points just past this block, where the next hand's skipped byte
            // begins.
            offset = offset + MocapDefinitions.NODES_HAND * 3 * 2;
        }
    }
}
