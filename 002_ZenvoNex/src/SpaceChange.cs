/*
 * Converts quaternions (w, x, y, z, with index 0 always copied unchanged) and x, y, z positions
 * between a Geo frame and the Unity or UE4 frames, chosen by a facing value. Each method writes
 * into the caller's preallocated output array and returns as soon as one facing branch matches. A
 * facing without its own branch falls through to a plain element copy. Within each engine, the
 * to-Geo and from-Geo methods for the same facing undo each other, so a round trip returns the
 * input apart from float rounding. Every facing branch flips handedness, so each quaternion's
 * vector part is the position mapping applied and then negated.
 */
namespace ZenvoNex
{
    class SpaceChange
    {
        // 空间朝向枚举
        public enum enum_Face2Axis
        {
            /// <summary>
            /// The Unity methods handle FACE_PZ, FACE_NZ, FACE_PX and FACE_NX. The UE4 methods
            /// handle FACE_PY, FACE_NY, FACE_PX and FACE_NX. Any other value gives an identity
            /// copy.
            /// </summary>
            FACE_PX = 0,
            FACE_NX,
            FACE_PY,
            FACE_NY,
            FACE_PZ,
            FACE_NZ
        }

        // 从几何空间转换为Unity3d空间，若输入几何空间值，输出Unity3d空间值，可计算VDS+面对Unity3d 正Z轴下的四元数
        public static void QuatGeo2Unity(double[] quat_Geo, ref float[] quat_Unity, enum_Face2Axis face2axis)
        {
            // Both arrays need at least 4 elements. With FACE_PZ, Geo (w, x, y, z) becomes (w, -x,
            // -z, -y), so (0.7071, 0, 0, 0.7071) becomes (0.7071, 0, -0.7071, 0).
            if (face2axis == enum_Face2Axis.FACE_PZ)
            {
                quat_Unity[0] = (float)quat_Geo[0];
                quat_Unity[1] = (float)(-quat_Geo[1]);
                quat_Unity[2] = (float)(-quat_Geo[3]);
                quat_Unity[3] = (float)(-quat_Geo[2]);
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NZ)
            {
                // This is CoordinateGeo2Unity's FACE_NZ mapping (-x, z, -y) negated, which gives
                // the vector part (x, -z, y).
                quat_Unity[0] = (float)quat_Geo[0];
                quat_Unity[1] = (float)quat_Geo[1];
                quat_Unity[2] = (float)(-quat_Geo[3]);
                quat_Unity[3] = (float)quat_Geo[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                // With FACE_PX, positions map to (y, z, -x), so the vector part becomes (-y, -z,
                // x).
                quat_Unity[0] = (float)quat_Geo[0];
                quat_Unity[1] = (float)(-quat_Geo[2]);
                quat_Unity[2] = (float)(-quat_Geo[3]);
                quat_Unity[3] = (float)quat_Geo[1];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                // With FACE_NX, positions map to (-y, z, x), so the vector part becomes (y, -z,
                // -x).
                quat_Unity[0] = (float)quat_Geo[0];
                quat_Unity[1] = (float)quat_Geo[2];
                quat_Unity[2] = (float)(-quat_Geo[3]);
                quat_Unity[3] = (float)(-quat_Geo[1]);
                return;
            }
            // FACE_PY, FACE_NY and undefined values reach this copy unchanged, only narrowed to
            // float.
            quat_Unity[0] = (float)quat_Geo[0];
            quat_Unity[1] = (float)quat_Geo[1];
            quat_Unity[2] = (float)quat_Geo[2];
            quat_Unity[3] = (float)quat_Geo[3];

        }

        // 从Unity3d空间转换为几何空间，若输入Unity3d空间值，输出几何空间值，可计算VDS+面对Unity3d 正Z轴下的四元数
        public static void QuatUnity2Geo(float[] quat_Unity, ref double[] quat_Geo, enum_Face2Axis face2axis)
        {
            // Each branch is the inverse of QuatGeo2Unity for that facing; for example, (0.7071,
            // 0, -0.7071, 0) with FACE_PZ returns (0.7071, 0, 0, 0.7071).
            if (face2axis == enum_Face2Axis.FACE_PZ)
            {
                quat_Geo[0] = quat_Unity[0];
                quat_Geo[1] = -quat_Unity[1];
                quat_Geo[2] = -quat_Unity[3];
                quat_Geo[3] = -quat_Unity[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NZ)
            {
                // Unity index 3 is read back into y and negated index 2 into z, undoing
                // QuatGeo2Unity's (w, x, -z, y).
                quat_Geo[0] = quat_Unity[0];
                quat_Geo[1] = quat_Unity[1];
                quat_Geo[2] = quat_Unity[3];
                quat_Geo[3] = -quat_Unity[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                // This undoes (w, -y, -z, x): index 3 gives x, and indexes 1 and 2 negated give y
                // and z.
                quat_Geo[0] = quat_Unity[0];
                quat_Geo[1] = quat_Unity[3];
                quat_Geo[2] = -quat_Unity[1];
                quat_Geo[3] = -quat_Unity[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                // This undoes QuatGeo2Unity's FACE_NX result (w, y, -z, -x).
                quat_Geo[0] = quat_Unity[0];
                quat_Geo[1] = -quat_Unity[3];
                quat_Geo[2] = quat_Unity[1];
                quat_Geo[3] = -quat_Unity[2];
                return;
            }
            // Unhandled facings copy through, widening float to double.
            quat_Geo[0] = quat_Unity[0];
            quat_Geo[1] = quat_Unity[1];
            quat_Geo[2] = quat_Unity[2];
            quat_Geo[3] = quat_Unity[3];
        }

        // Unity3d坐标系，若输入Unity3d空间下的XYZ数值，输出几何空间下的XYZ值，可计算VDS+面对Unity3d 正Z轴下的坐标值
        public static void CoordinateUnity2Geo(float[] coordinate_Unity, ref double[] coordinate_Geo, enum_Face2Axis face2axis)
        {
            // In every handled facing, Unity index 1 goes to Geo z. FACE_PZ only swaps the last
            // two values, so Unity (1, 3, 2) gives Geo (1, 2, 3).
            if (face2axis == enum_Face2Axis.FACE_PZ)
            {
                coordinate_Geo[0] = coordinate_Unity[0];
                coordinate_Geo[1] = coordinate_Unity[2];
                coordinate_Geo[2] = coordinate_Unity[1];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NZ)
            {
                // FACE_NZ maps Unity (-1, 3, -2) to Geo (1, 2, 3), undoing CoordinateGeo2Unity's
                // (-x, z, -y).
                coordinate_Geo[0] = -coordinate_Unity[0];
                coordinate_Geo[1] = -coordinate_Unity[2];
                coordinate_Geo[2] = coordinate_Unity[1];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                // FACE_PX maps Unity (2, 3, -1) to Geo (1, 2, 3).
                coordinate_Geo[0] = -coordinate_Unity[2];
                coordinate_Geo[1] = coordinate_Unity[0];
                coordinate_Geo[2] = coordinate_Unity[1];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                // FACE_NX maps Unity (-2, 3, 1) to Geo (1, 2, 3).
                coordinate_Geo[0] = coordinate_Unity[2];
                coordinate_Geo[1] = -coordinate_Unity[0];
                coordinate_Geo[2] = coordinate_Unity[1];
                return;
            }
            // Here the values are copied with no axis swap, so Unity index 1 stays in Geo index 1.
            coordinate_Geo[0] = coordinate_Unity[0];
            coordinate_Geo[1] = coordinate_Unity[1];
            coordinate_Geo[2] = coordinate_Unity[2];
        }

        // 从几何空间转换为Unity3d空间，若输入几何空间下的XYZ数值，输出Unity3d空间下的XYZ值，可计算VDS+面对Unity3d 正Z方向下的坐标值
        public static void CoordinateGeo2Unity(double[] coordinate_Geo, ref float[] coordinate_Unity, enum_Face2Axis face2axis)
        {
            // Both arrays need at least 3 elements; Geo (1, 2, 3) becomes (1, 3, 2), which
            // CoordinateUnity2Geo maps back.
            if (face2axis == enum_Face2Axis.FACE_PZ)
            {
                coordinate_Unity[0] = (float)coordinate_Geo[0];
                coordinate_Unity[1] = (float)coordinate_Geo[2];
                coordinate_Unity[2] = (float)coordinate_Geo[1];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NZ)
            {
                // Geo (1, 2, 3) becomes (-1, 3, -2).
                coordinate_Unity[0] = (float)(-coordinate_Geo[0]);
                coordinate_Unity[1] = (float)coordinate_Geo[2];
                coordinate_Unity[2] = (float)(-coordinate_Geo[1]);
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                // Geo (1, 2, 3) becomes (2, 3, -1).
                coordinate_Unity[0] = (float)coordinate_Geo[1];
                coordinate_Unity[1] = (float)coordinate_Geo[2];
                coordinate_Unity[2] = (float)(-coordinate_Geo[0]);
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                // Geo (1, 2, 3) becomes (-2, 3, 1).
                coordinate_Unity[0] = (float)(-coordinate_Geo[1]);
                coordinate_Unity[1] = (float)coordinate_Geo[2];
                coordinate_Unity[2] = (float)coordinate_Geo[0];
                return;
            }
            // FACE_PY, FACE_NY and undefined values copy through narrowed to float, so Geo z is
            // not moved into Unity index 1 here.
            coordinate_Unity[0] = (float)coordinate_Geo[0];
            coordinate_Unity[1] = (float)coordinate_Geo[1];
            coordinate_Unity[2] = (float)coordinate_Geo[2];
        }

        // 从几何空间转换为UE4空间，若输入几何空间值，输出UE4空间值，可计算VDS+面对UE4 正X轴下的四元数
        public static void QuatGeo2UE4(double[] quat_G, ref float[] quat_UE4, enum_Face2Axis face2axis)
        {
            // Every handled facing keeps position z in place and negates quaternion z, so only x
            // and y are swapped or negated. FACE_PY gives (w, x, -y, -z), the negated form of the
            // position mapping (-x, y, z).
            if (face2axis == enum_Face2Axis.FACE_PY)
            {
                quat_UE4[0] = (float)quat_G[0];
                quat_UE4[1] = (float)quat_G[1];
                quat_UE4[2] = (float)(-quat_G[2]);
                quat_UE4[3] = (float)(-quat_G[3]);
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NY)
            {
                // With FACE_NY, positions map to (x, -y, z), so the vector part becomes (-x, y,
                // -z).
                quat_UE4[0] = (float)quat_G[0];
                quat_UE4[1] = (float)(-quat_G[1]);
                quat_UE4[2] = (float)quat_G[2];
                quat_UE4[3] = (float)(-quat_G[3]);
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                // With FACE_PX, positions swap x and y, and the quaternion swaps and negates them,
                // so (0.7071, 0.7071, 0, 0) becomes (0.7071, 0, -0.7071, 0).
                quat_UE4[0] = (float)quat_G[0];
                quat_UE4[1] = (float)(-quat_G[2]);
                quat_UE4[2] = (float)(-quat_G[1]);
                quat_UE4[3] = (float)(-quat_G[3]);
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                // With FACE_NX, positions map to (-y, -x, z), so the vector part becomes (y, x,
                // -z).
                quat_UE4[0] = (float)quat_G[0];
                quat_UE4[1] = (float)quat_G[2];
                quat_UE4[2] = (float)quat_G[1];
                quat_UE4[3] = (float)(-quat_G[3]);
                return;
            }
            // FACE_PZ, FACE_NZ and undefined values copy through, narrowed to float.
            quat_UE4[0] = (float)quat_G[0];
            quat_UE4[1] = (float)quat_G[1];
            quat_UE4[2] = (float)quat_G[2];
            quat_UE4[3] = (float)quat_G[3];

        }

        // 从UE4空间转换为几何空间，若输入UE4空间值，输出几何空间值，可计算VDS+面对UE4 正X轴下的四元数
        public static void QuatUE42Geo(float[] quat_UE4, ref double[] quat_Geo, enum_Face2Axis face2axis)
        {
            // Each branch uses the same formula as QuatGeo2UE4 for that facing, because each of
            // those mappings is its own inverse; applying FACE_PX twice returns the input.
            if (face2axis == enum_Face2Axis.FACE_PY)
            {
                quat_Geo[0] = quat_UE4[0];
                quat_Geo[1] = quat_UE4[1];
                quat_Geo[2] = -quat_UE4[2];
                quat_Geo[3] = -quat_UE4[3];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NY)
            {
                quat_Geo[0] = quat_UE4[0];
                quat_Geo[1] = -quat_UE4[1];
                quat_Geo[2] = quat_UE4[2];
                quat_Geo[3] = -quat_UE4[3];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                quat_Geo[0] = quat_UE4[0];
                quat_Geo[1] = -quat_UE4[2];
                quat_Geo[2] = -quat_UE4[1];
                quat_Geo[3] = -quat_UE4[3];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                quat_Geo[0] = quat_UE4[0];
                quat_Geo[1] = quat_UE4[2];
                quat_Geo[2] = quat_UE4[1];
                quat_Geo[3] = -quat_UE4[3];
                return;
            }
            // FACE_PZ, FACE_NZ and undefined values copy through, widened to double.
            quat_Geo[0] = quat_UE4[0];
            quat_Geo[1] = quat_UE4[1];
            quat_Geo[2] = quat_UE4[2];
            quat_Geo[3] = quat_UE4[3];
        }


        // 从几何空间转换为UE4空间，若输入几何空间值，输出UE4空间值，可计算VDS+面对UE4 正X轴下的坐标值
        public static void CoordinateGeo2UE4(double[] coordinate_Geo, ref float[] coordinate_UE4, enum_Face2Axis face2axis)
        {
            // Geo z passes to UE4 index 2 in every branch. FACE_PY negates x only, so (1, 2, 3)
            // becomes (-1, 2, 3).
            if (face2axis == enum_Face2Axis.FACE_PY)
            {
                coordinate_UE4[0] = (float)(-coordinate_Geo[0]);
                coordinate_UE4[1] = (float)coordinate_Geo[1];
                coordinate_UE4[2] = (float)coordinate_Geo[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NY)
            {
                // Geo (1, 2, 3) becomes (1, -2, 3).
                coordinate_UE4[0] = (float)coordinate_Geo[0];
                coordinate_UE4[1] = (float)(-coordinate_Geo[1]);
                coordinate_UE4[2] = (float)coordinate_Geo[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                // Geo (1, 2, 3) becomes (2, 1, 3).
                coordinate_UE4[0] = (float)coordinate_Geo[1];
                coordinate_UE4[1] = (float)coordinate_Geo[0];
                coordinate_UE4[2] = (float)coordinate_Geo[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                // Geo (1, 2, 3) becomes (-2, -1, 3).
                coordinate_UE4[0] = (float)(-coordinate_Geo[1]);
                coordinate_UE4[1] = (float)(-coordinate_Geo[0]);
                coordinate_UE4[2] = (float)coordinate_Geo[2];
                return;
            }
            coordinate_UE4[0] = (float)coordinate_Geo[0];
            coordinate_UE4[1] = (float)coordinate_Geo[1];
            coordinate_UE4[2] = (float)coordinate_Geo[2];
        }

        // 从UE4空间转换为几何空间，若输入UE4空间下的XYZ数值，输出几何空间下的XYZ值，可计算VDS+面对UE4 正X轴下的坐标值
        public static void CoordinateUE42Geo(float[] coordinate_UE4, ref double[] coordinate_Geo, enum_Face2Axis face2axis)
        {
            // This mirrors CoordinateGeo2UE4 exactly, since each of its mappings undoes itself;
            // UE4 (-2, -1, 3) with FACE_NX returns Geo (1, 2, 3).
            if (face2axis == enum_Face2Axis.FACE_PY)
            {
                coordinate_Geo[0] = -coordinate_UE4[0];
                coordinate_Geo[1] = coordinate_UE4[1];
                coordinate_Geo[2] = coordinate_UE4[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NY)
            {
                coordinate_Geo[0] = coordinate_UE4[0];
                coordinate_Geo[1] = -coordinate_UE4[1];
                coordinate_Geo[2] = coordinate_UE4[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_PX)
            {
                coordinate_Geo[0] = coordinate_UE4[1];
                coordinate_Geo[1] = coordinate_UE4[0];
                coordinate_Geo[2] = coordinate_UE4[2];
                return;
            }
            if (face2axis == enum_Face2Axis.FACE_NX)
            {
                coordinate_Geo[0] = -coordinate_UE4[1];
                coordinate_Geo[1] = -coordinate_UE4[0];
                coordinate_Geo[2] = coordinate_UE4[2];
                return;
            }
            coordinate_Geo[0] = coordinate_UE4[0];
            coordinate_Geo[1] = coordinate_UE4[1];
            coordinate_Geo[2] = coordinate_UE4[2];
        }
    }
}
