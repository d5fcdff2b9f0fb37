using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AlgoPluginBSX3x
{
    public class BsxDataStructures
    {
        /**
        Defines XYZ axes data.
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct AxesData
        {
            public int DataX;
            public int DataY;
            public int DataZ;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct AxesDataInFloat
        {
            public float DataX;
            public float DataY;
            public float DataZ;
        }
        /**
        Defines a Quaternion.
        Each quaternion value is of 2 bytes.
        */
	    public struct Quaternion 
	    {
	    	public short DataW;
        	public short DataX;
	    	public short DataY;
        	public short DataZ;
	    }

        /**
        Defines Quaternion in floating point notation.
        */
        public struct QuaternionInFloat
        {
            public float DataW;
            public float DataX;
            public float DataY;
            public float DataZ;
        }
        /**
        Defines Euler representation of a sensor.
        Each Euler value is of 2 bytes.
        */
        public struct Euler
        {
            public short Heading;
            public short Pitch;
            public short Roll;
        }

        /**
        Defines Euler representation in floating point notation.
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct EulerInFloat
        {
            public float Heading;
            public float Pitch;
            public float Roll;
            /// <summary>
            /// Fourth float after Roll, making this record 16 bytes against 6 for Euler.
            /// </summary>
            public float Yaw3D;
        }
        /**
        Defines sensor data of a single sensor
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SensorData//per sensor
        {
            public AxesData data;
            /// <summary>
            /// Follows the three ints, so it sits at byte offset 12.
            /// </summary>
            public uint time_stamp;
        }

        /**
        Defines input to library
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        
        public struct LibraryInput
        {
            /// <summary>
            /// Order is accel, mag, gyro; each SensorData is 16 bytes, so this record is 48 bytes
            /// and reordering shifts every sensor's offset.
            /// </summary>
            public SensorData accel;
            public SensorData mag;
            public SensorData gyro;
        }
        /**
        Defines algorithm mode selection bitmask.
        */
        public struct WorkingModes
        {
            /// <summary>
            /// Four bytes wide, so it cannot stand in for WorkingMode, which holds the mode in a
            /// single byte.
            /// </summary>
            public uint opMode;
        };

        public struct WorkingMode
        {
            /// <summary>
            /// One byte, unlike WorkingModes, which holds a four-byte bitmask.
            /// </summary>
            public byte opMode;
        }
        /**
        Defines library instance version values
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct LibraryVersion
        {
            /// <summary>
            /// Four shorts, 8 bytes, in Major, Minor, MajorbugFix, MinorbugFix order.
            /// </summary>
            public short Major;
            public short Minor;
            public short MajorbugFix;
            public short MinorbugFix;
        }
        /**
        defines SIC matrix
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
       public unsafe struct SicMatrix
        {
            /// <summary>
            /// Three consecutive 12-byte rows, 36 bytes in all, with row order fixed by field
            /// order.
            /// </summary>
            public AxesDataInFloat DataOne;
            public AxesDataInFloat DataTwo;
            public AxesDataInFloat DataThree;
        }
        /**
        Defines init parameter for library
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public unsafe struct InitParam
        {
            /// <summary>
            /// Field order is the native layout: four pointers first, so the status bytes start at
            /// offset 16 in a 32-bit process and 32 in a 64-bit one.
            /// </summary>
            public byte* accelspec;     //input param for accel calibration
            public byte* magspec;       //input param for mag calibration
            public byte* gyrospec;      //input param for gyro calibration
            public byte* usecase;
           
            /// <summary>
            /// These four bytes are packed back to back, with no gap between them under sequential
            /// layout.
            /// </summary>
            public byte accelspec_status;
            public byte magspec_status;
            public byte gyrospec_status;
            public byte usecase_status;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public unsafe struct Orientation
        {
            public short Heading;
             public short Pitch;
            public short Roll;

            /// <summary>
            /// Field order sets the layout: three Euler shorts, then two four-short quaternions, 22
            /// bytes in all.
            /// </summary>
            public short qinc_0;
            public short qinc_1;
            public short qinc_2;
            public short qinc_3;
             public short qfull_0;
             public short qfull_1;
             public short qfull_2;
             public short qfull_3;

        }
    }
}
