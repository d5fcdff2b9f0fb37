// Stand-in for the sensor chip drivers (BSTAsics), which can't be had here: each asic talks to the
// chip at its I2C address on the simulated board (SimulatedBoard.cs), keeps the modes it is set to,
// and decodes streamed packets. Data registers hold each axis as signed 16-bit little-endian, X then
// Y then Z; the chips' own bit layouts are not rebuilt.
using System.Threading;
using BSTProtocol;

namespace BSTAsics
{
    #region Asic
    /// <summary>
    /// A sensor chip on the board, reached over I2C at I2CAddress or over SPI.
    /// </summary>
    public class Asic
    {
        #region Declarations
        /// <summary>
        /// The asic's copy of the chip's registers, written by Write and by the indexer (the managers'
        /// memory-map handlers put read replies there).
        /// </summary>
        private readonly byte[] _image = new byte[256];

        /// <summary>
        /// Bit 0, 1 and 2 negate the decoded X, Y and Z.
        /// </summary>
        private byte _remapMask;
        #endregion

        #region Properties
        public byte SensorID { get; set; }

        public ushort I2CAddress { get; set; }

        public ESensorInterface SelectedSensorInterface { get; set; }

        public EONOFF AnalogSwitchState { get; set; }

        /// <summary>
        /// Gets or sets whether the indexer also writes to the chip; when false it only sets the
        /// asic's copy.
        /// </summary>
        public bool TransmitCommand { get; set; }

        /// <summary>
        /// Gets the X, Y and Z the last AssignData decoded.
        /// </summary>
        public short Xvalue { get; private set; }

        public short Yvalue { get; private set; }

        public short Zvalue { get; private set; }

        /// <summary>
        /// Gets a register from the asic's copy; sets it there, and on the chip while
        /// TransmitCommand is true.
        /// </summary>
        public byte this[byte address]
        {
            get
            {
                return _image[address];
            }
            set
            {
                _image[address] = value;
                if (TransmitCommand)
                {
                    SimulatedBoard.WriteRegister(this, address, value);
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Writes a register of the chip.
        /// </summary>
        public void Write(byte register, byte value)
        {
            _image[register] = value;
            SimulatedBoard.WriteRegister(this, register, value);
        }

        /// <summary>
        /// Asks the chip for one register; the reply comes through Protocol.MemoryMapUpdate.
        /// </summary>
        public void Read(byte register)
        {
            SimulatedBoard.ReadRegisters(this, register, 1);
        }

        /// <summary>
        /// Asks the chip for all its registers, in two replies of 128.
        /// </summary>
        public void ReadImage()
        {
            SimulatedBoard.ReadRegisters(this, 0, 128);
            SimulatedBoard.ReadRegisters(this, 128, 128);
        }

        /// <summary>
        /// Sets which decoded axes are negated: bit 0 X, bit 1 Y, bit 2 Z.
        /// </summary>
        public void RemapBitMask(byte mask)
        {
            _remapMask = mask;
        }

        /// <summary>
        /// Decodes X, Y and Z from the packet at startPos. A count under 6 holds no full sample, and
        /// the values are kept.
        /// </summary>
        /// <param name="packet">Streaming packet.</param>
        /// <param name="startPos">Position of the sensor's first data register.</param>
        /// <param name="count">Number of the sensor's bytes in the packet.</param>
        public virtual void AssignData(byte[] packet, byte startPos, byte count)
        {
            if (count < 6)
            {
                return;
            }
            short[] axes = DecodeAxes(packet, startPos);
            Xvalue = axes[0];
            Yvalue = axes[1];
            Zvalue = axes[2];
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Reads X, Y and Z as signed 16-bit little-endian from position and applies the remap.
        /// </summary>
        protected short[] DecodeAxes(byte[] packet, int position)
        {
            short[] axes = new short[3];
            for (int axis = 0; axis < 3; axis++)
            {
                short value = (short)(packet[position + 2 * axis] | (packet[position + 2 * axis + 1] << 8));
                axes[axis] = ((_remapMask >> axis) & 1) == 1 ? (short)-value : value;
            }
            return axes;
        }
        #endregion
    }
    #endregion

    #region Sensor asics
    /// <summary>
    /// Accelerometer chip. The simulated chip does not filter, so the bandwidth changes nothing.
    /// </summary>
    public class AccelAsic : Asic
    {
        public enum BW
        {
            BW_31_25,
            BW_62_50,
            BW_125_0,
            BW_SET_1000HZ
        }

        /// <summary>
        /// Range codes; 3 is 2 g.
        /// </summary>
        public enum Range : byte
        {
            RANGE_SET_2G = 3,
            RANGE_SET_4G = 4,
            RANGE_SET_8G = 5,
            RANGE_SET_16G = 6
        }

        public enum BasicAccelModes : byte
        {
            NORMAL_MODE = 0
        }

        private Range _range = Range.RANGE_SET_2G;

        public byte Resolution { get; set; }

        /// <summary>
        /// Gets or sets the range in g.
        /// </summary>
        public int GRange { get; set; } = 2;

        public BasicAccelModes AccelMode { get; private set; }

        public void SetMode(byte mode)
        {
            AccelMode = (BasicAccelModes)mode;
        }

        public void SetRange(Range range)
        {
            _range = range;
        }

        /// <summary>
        /// Gets the code of the range last set (3 for 2 g).
        /// </summary>
        public byte GetRangeSelected()
        {
            return (byte)_range;
        }

        public void SetBandwidth(BW bandwidth)
        {
        }
    }

    /// <summary>
    /// Magnetometer chip. The upper-case and mixed-case mode names are the same modes. The plain
    /// encoding needs no trim data, and the data rate is the board's streaming period.
    /// </summary>
    public class MagAsic : Asic
    {
        public enum OutputDataRate
        {
            ODR_25
        }

        public enum SensorMode : byte
        {
            NORMAL = 0,
            Misc = NORMAL,
            FORCE = 1,
            ForceMode = FORCE,
            SUSPEND = 2,
            Suspend = SUSPEND,
            SLEEP = 3
        }

        public enum OperationalMode : byte
        {
            LP = 0,
            Low_Power = LP,
            REGULAR = 1,
            Regular = REGULAR,
            ENHREG = 2,
            Enhanced_Regular = ENHREG,
            HA = 3,
            High_Accuracy = HA
        }

        private SensorMode _sensorMode = SensorMode.SUSPEND;

        public OperationalMode OpMode { get; private set; } = OperationalMode.REGULAR;

        public void SetSensorMode(SensorMode mode)
        {
            _sensorMode = mode;
        }

        public SensorMode GetMagPowerMode()
        {
            return _sensorMode;
        }

        public void SetOperationalMode(OperationalMode mode)
        {
            OpMode = mode;
        }

        public void SetOutputDataRate(OutputDataRate rate)
        {
        }

        public void InitTrimVariables()
        {
        }
    }

    /// <summary>
    /// Gyroscope chip. The simulated chip does not filter, so bandwidth and mode change nothing.
    /// </summary>
    public class GyroAsic : Asic
    {
        public enum BW
        {
            BW_53,
            BW_SET_230HZ
        }

        public byte Resolution { get; set; }

        public void SetBandwidth(BW bandwidth)
        {
        }

        public void SetMode(byte mode)
        {
        }
    }

    /// <summary>
    /// BMI chip: accelerometer and gyroscope, with a magnetometer read through it when IntegratedMag
    /// is set. Its streamed block is in register order: magnetometer (8 bytes: X, Y, Z and a 2-byte
    /// hall value) only with IntegratedMag, then gyroscope, then accelerometer. Data rates, bandwidths
    /// and trim data change nothing on the simulated chip.
    /// </summary>
    public class BmiAsic : Asic
    {
        private const int MagBlockLength = 8;

        public ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public bool IntegratedMag { get; set; }

        public bool IsMagAsicOutSideSensor { get; set; }

        public byte AccelResolution { get; set; }

        public byte GyroResolution { get; set; }

        public ESensorInterfaceCS ChipSelect { get; set; }

        public byte ComPageRegister { get; set; }

        public byte AccelMode { get; set; }

        public byte GyroMode { get; set; }

        public byte AccelRange { get; set; }

        public byte GyroRange { get; set; }

        public short AccelXvalue { get; private set; }

        public short AccelYvalue { get; private set; }

        public short AccelZvalue { get; private set; }

        public short GyroXvalue { get; private set; }

        public short GyroYvalue { get; private set; }

        public short GyroZvalue { get; private set; }

        public short MagXvalue { get; private set; }

        public short MagYvalue { get; private set; }

        public short MagZvalue { get; private set; }

        /// <summary>
        /// Asks the chip for count registers from startRegister; the reply comes through
        /// Protocol.MemoryMapUpdate.
        /// </summary>
        public void ReadBytes(byte startRegister, byte count, byte reserved, byte reservedMode)
        {
            SimulatedBoard.ReadRegisters(this, startRegister, count);
        }

        /// <summary>
        /// Writes the bytes to the chip's registers from startRegister on.
        /// </summary>
        public void WriteBytes(byte startRegister, byte[] data, byte reserved, byte reservedMode)
        {
            for (int i = 0; i < data.Length; i++)
            {
                Write((byte)(startRegister + i), data[i]);
            }
        }

        /// <summary>
        /// Decodes the block from startPos. The caller's count is not set for this stream, so the
        /// layout follows IntegratedMag, as the streaming settings BMISensorManager sends do.
        /// </summary>
        public override void AssignData(byte[] packet, byte startPos, byte count)
        {
            int position = startPos;
            if (IntegratedMag)
            {
                short[] mag = DecodeAxes(packet, position);
                MagXvalue = mag[0];
                MagYvalue = mag[1];
                MagZvalue = mag[2];
                position += MagBlockLength;
            }
            short[] gyro = DecodeAxes(packet, position);
            GyroXvalue = gyro[0];
            GyroYvalue = gyro[1];
            GyroZvalue = gyro[2];
            short[] accel = DecodeAxes(packet, position + 6);
            AccelXvalue = accel[0];
            AccelYvalue = accel[1];
            AccelZvalue = accel[2];
        }

        public void AssignMagTrimValues(byte register, byte value)
        {
        }

        public void InitMagTrimVariables()
        {
        }

        public void InitializeMag()
        {
        }

        public void SetAccelODR(byte rate)
        {
        }

        public void SetMagODR(byte rate)
        {
        }

        public void SetGyroODR(byte rate)
        {
        }

        public void SetAccelBandwidth(byte bandwidth)
        {
        }

        public void SetGyroBandwidth(byte bandwidth)
        {
        }
    }

    /// <summary>
    /// Makes the asic objects. The simulated board has one driver per kind, so the name selects nothing.
    /// </summary>
    public static class AsicFactory
    {
        public static AccelAsic GetAccelAsic(string asicName)
        {
            return new AccelAsic();
        }

        public static MagAsic GetMagAsic(string asicName)
        {
            return new MagAsic();
        }

        public static GyroAsic GetGyroAsic(string asicName)
        {
            return new GyroAsic();
        }

        public static BmiAsic GetBmiAsic(string asicName)
        {
            return new BmiAsic();
        }
    }

    /// <summary>
    /// The BMI chip of the IMU-fusion board.
    /// </summary>
    public static class CAALX31
    {
        public const byte DeviceAddress = 0x68;
    }
    #endregion

    #region Enums
    /// <summary>
    /// Sensor bits of SensorManager's supported-asics byte.
    /// </summary>
    public enum AsicList : byte
    {
        Accel = 1,
        Magnetometer = 2,
        Gyroscope = 4
    }

    /// <summary>
    /// Sensor bits of BMISensorManager's supported-asics byte.
    /// </summary>
    public enum EAsics
    {
        ACCELASIC = 1,
        MAGASIC = 2,
        GYROASIC = 4
    }

    /// <summary>
    /// Operation modes 0 to 6, numbered as the plug-in's modes.
    /// </summary>
    public enum ModeType : byte
    {
        ACCMode = 0,
        GYROMode = 1,
        BSX = 2,
        BSX_MIDDLEMODE = 3,
        BSX_CONSUMERMODE = 4,
        BSX_PRECISEMODE = 5,
        BSX_SUPERLOWPOWERMODE = 6
    }

    /// <summary>
    /// Accelerometer data rates in Hz.
    /// </summary>
    public enum AccelOutputDataRateValues : byte
    {
        Rate_25Hz = 25,
        Rate_50Hz = 50,
        Rate_100Hz = 100
    }

    /// <summary>
    /// Magnetometer data rates in Hz.
    /// </summary>
    public enum MagnetOutputDataRateValues : byte
    {
        Rate_25Hz = 25,
        Rate_50Hz = 50
    }

    /// <summary>
    /// Gyroscope data rates in Hz.
    /// </summary>
    public enum GyroOutputDataRateValues : byte
    {
        Rate_100Hz = 100
    }
    #endregion
}
