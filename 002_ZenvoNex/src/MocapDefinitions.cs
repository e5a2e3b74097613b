/*
 * Defines the node counts, frame containers and enumerations used to carry motion-capture data
 * between receiving and consuming code. RecvMotionData holds a received frame in double precision
 * with a byte frame number and a ZUPT result, while MotionData holds the same per-node layout in
 * float with an int frame number and no ZUPT field. Both constructors size every per-node array
 * from one nodes argument, so row i of each array describes the same node. The enums name axis
 * faces, ZUPT and jump outcomes, and initial hand poses.
 */
using System;
using ZenvoNex;

namespace ZenvoNex
{
    class MocapDefinitions
    { 
        public const int NODES_BODY = 23; //全身动作捕捉数据节点数  
        public const int NODES_HAND = 20; //手部动作捕捉数据节点数

        [Serializable]
        public class RecvMotionData
        {
            public bool isUpdate;             //数据是否已经改变
            public byte frameIndex;               //数据帧号
            public double batteryPower;            //设备电量
            public double frequency;             //动作捕捉数据频率
            public _SensorState_[] sensorState;        //传感器状态
            public double[][] quat_nb;           //四元数
            public double[][] position;          //位移
            public enum_ZuptResult zuptResult;

            /// <summary>
            /// Sensor state, quaternion and position arrays all get the same length, so they must
            /// share an index; nodes of zero gives empty arrays.
            /// </summary>
            public RecvMotionData(int nodes)
            {
                isUpdate = false;
                frameIndex = 0;
                batteryPower = 0;
                frequency = 0;
                sensorState = new _SensorState_[nodes];
                // Each node gets a width-4 row for the quaternion and a width-3 row for position.
                myFunc.Create(out quat_nb, nodes, 4);
                myFunc.Create(out position, nodes, 3);
                // ZUPT_NONE is the zero value, so a new frame starts with no detection reported.
                zuptResult = enum_ZuptResult.ZUPT_NONE;
            }
        };

        [Serializable]
        public class MotionData
        {
            public bool isUpdate;             //数据是否已经改变
            public int frameIndex;               //数据帧号
            public float devicePower;            //设备电量
            public int frequency;             //动作捕捉数据频率
            public _SensorState_[] sensorState;        //传感器状态
            public float[][] position;           //位移矩阵
            public float[][] quaternion;         //四元数数组

            public MotionData(int nodes)
            {
                isUpdate = false;
                frameIndex = 0;
                devicePower = 0;
                frequency = 0;
                sensorState = new _SensorState_[nodes];
                myFunc.Create(out position, nodes, 3);
                myFunc.Create(out quaternion, nodes, 4);
            }
        }
        

        /// <summary>
        /// Values run from 0 to 5, positive then negative for each of X, Y and Z.
        /// </summary>
        public enum enum_Face2Axis {
			FACE_PX=0,
			FACE_NX,
            FACE_PY,
            FACE_NY,
            FACE_PZ,
            FACE_NZ
		}

		/// <summary>
		/// Values after ZUPT_NONE follow declaration order, so the static results are 1 to 7 and
		/// the jump states are 8 and 9.
		/// </summary>
		public enum enum_ZuptResult {
			ZUPT_NONE=0,

			ZUPT_STATIC_Hips,
			ZUPT_STATIC_FootRL,
			ZUPT_STATIC_FootR,
			ZUPT_STATIC_FootL,
			ZUPT_STATIC_HandRL,
			ZUPT_STATIC_HandR,
			ZUPT_STATIC_HandL,

			ZUPT_JUMP_Start,
			ZUPT_JUMP_On
		}

		public enum enum_InitialHandsPose {
			IHP_NONE=0,
			IHP_BPOSE,
			IHP_TPOSE,
		}
    }


}
