/*
 * Holds one motion frame with per-node quaternions but a single root position instead of a
 * position per node.
 */
using System;

namespace ZenvoNex
{
    [Serializable]
    public class _MotionData_
    {
        public bool isUpdate;             //数据是否已经改变
        public int frameIndex;               //数据帧号
        public float devicePower;            //设备电量
        public int frequency;             //动作捕捉数据频率
        public _SensorState_[] sensorState;        //传感器状态
        public float[] rootPosition;         //根节点的位置信息
        public float[][] quaternion;         //四元数数组


        /// <summary>
        /// rootPosition always has three entries whatever nodes is, and only the quaternion rows
        /// grow with the node count.
        /// </summary>
        public _MotionData_(int nodes)
        {
            isUpdate = false;
            frameIndex = 0;
            devicePower = 0;
            frequency = 0;
            sensorState = new _SensorState_[nodes];
            rootPosition = new float[3];
            myFunc.Create(out quaternion, nodes, 4);
        }
    }
}
