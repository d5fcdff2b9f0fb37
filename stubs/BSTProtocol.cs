// Stand-in for the sensor board's protocol library (BSTProtocol), which can't be had here: Protocol
// passes commands to the simulated board (SimulatedBoard.cs) and raises the board's replies and reports
// as its static events; the enums and settings records are the ones the data managers send.
using System.Collections.Generic;

namespace BSTProtocol
{
    #region Protocol
    /// <summary>
    /// Entry point to the board: its static events and the command set.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Raised with a register read reply: [0] command, [1] sensor id, [2] start register,
        /// [3] length, [4] interface, [5] interface active, register values from [6].
        /// </summary>
        public static event ProtocolDecoder.UpdateMemoryMap MemoryMapUpdate;

        /// <summary>
        /// Raised when the board reports a power or interface setting (see ControlFeature).
        /// </summary>
        public static event ProtocolDecoder.UpdateControls Controlsupdate;

        internal static void RaiseMemoryMapUpdate(byte[] memoryMap)
        {
            ProtocolDecoder.UpdateMemoryMap handler = MemoryMapUpdate;
            if (handler != null)
            {
                handler(memoryMap);
            }
        }

        internal static void RaiseControlsupdate(byte feature, ushort[] values)
        {
            ProtocolDecoder.UpdateControls handler = Controlsupdate;
            if (handler != null)
            {
                handler(feature, values);
            }
        }

        /// <summary>
        /// Decoding side: the event signatures and the received streaming packets.
        /// </summary>
        public static class ProtocolDecoder
        {
            public delegate void UpdateMemoryMap(byte[] memoryMap);

            public delegate void UpdateControls(byte feature, ushort[] values);

            /// <summary>
            /// The streaming packets the board has sent and nobody has read yet.
            /// </summary>
            public static class StreamingData
            {
                /// <summary>
                /// Gets the number of packets waiting.
                /// </summary>
                public static int M_GetBufferCountForDisp()
                {
                    return SimulatedBoard.Packets.Count;
                }

                /// <summary>
                /// Takes the oldest waiting packet, or returns null when there is none.
                /// </summary>
                public static byte[] M_ReadOneSampleForDisplay()
                {
                    byte[] packet;
                    return SimulatedBoard.Packets.TryDequeue(out packet) ? packet : null;
                }
            }
        }

        /// <summary>
        /// Commands that configure and start streaming. The command header and the options the
        /// callers always pass the same way have no effect on the simulated board.
        /// </summary>
        public static class Set
        {
            /// <summary>
            /// Starts a new streaming set-up with the period between packets; the sensors follow.
            /// </summary>
            /// <param name="sensorCount">Number of sensors that follow.</param>
            /// <param name="mode">ESensorGeneralSettingsMode value.</param>
            /// <param name="samplingTime">Period; microseconds with Nano, milliseconds with Micro.</param>
            /// <param name="unit">Unit of the period.</param>
            /// <param name="header">Command header.</param>
            public static void GeneralStreamingSettings(byte sensorCount, byte mode, ushort samplingTime, ESamplingTimeUnit unit, CommandHeaderType header)
            {
                SimulatedBoard.SetPeriod(unit == ESamplingTimeUnit.Nano ? samplingTime / 1000.0 : samplingTime);
            }

            /// <summary>
            /// Adds a sensor to the streaming packet: its data, status and interrupt registers.
            /// </summary>
            public static void SensorStreamingSettings(SSensorStreamingSetting settings)
            {
                SSensorDetails details = settings.SensorDetails;
                SimulatedBoard.AddStreamBlock(settings.SensorID, settings.DeviceAddress, details.AccelAddress,
                    details.AccelCount + details.StatusRegisterCount + details.NoofInterrupts, settings.IsPrePostOperationRequired);
            }

            /// <summary>
            /// Adds a magnetometer to the streaming packet: its data, status and interrupt registers.
            /// </summary>
            public static void SensorStreamingSettings(SMagStreamingSetting settings)
            {
                SMagSensorDetails details = settings.SensorDetails;
                SimulatedBoard.AddStreamBlock(settings.SensorID, settings.DeviceAddress, details.MagAddress,
                    details.MagCount + details.StatusRegisterCount + details.NoofInterrupts, settings.IsPrePostOperationRequired);
            }

            /// <summary>
            /// Sets the register write the board makes around each read of a sensor whose settings
            /// ask for one.
            /// </summary>
            public static void PrePostOperationSettings(PrePostOperation operation)
            {
                SimulatedBoard.SetPrePostOperation(operation);
            }

            /// <summary>
            /// Sets the synchronous BMI packet: status register at [10], data registers from [11].
            /// </summary>
            public static void SynchronousStreamingSettingsforBMI(SSynchronousStreamingSetting settings, CommandHeaderType header, ushort reserved)
            {
                SimulatedBoard.SetBmiStream(settings);
            }

            /// <summary>
            /// Sets the chunked BMI packet: the chunks from [11], then the chip's status register.
            /// </summary>
            public static void SynchronousChunkDataStreamingSettings(SSynchronousChunkDataStreamingSetting settings, CommandHeaderType header, ushort reserved, byte reservedByte, bool reservedFlag)
            {
                SimulatedBoard.SetChunkStream(settings);
            }

            /// <summary>
            /// Sets direction and level of the multi-IO lines in the mask (bit n is line n).
            /// </summary>
            public static void MultiIOConfiguration(ushort mask, ushort direction, byte level, CommandHeaderType header)
            {
                SimulatedBoard.ConfigureMultiIO(mask, direction, level);
            }

            /// <summary>
            /// Continuous and SamplesConAlgoStreaming start streaming, OFF and SamplesTillReset stop it.
            /// e_AlgoStreaming streams the BMI packet, the other feature the per-sensor packet.
            /// </summary>
            public static void StartStopStreaming(EStreamingFeature feature, ESamples samples, CommandHeaderType header)
            {
                if (samples == ESamples.Continuous || samples == ESamples.SamplesConAlgoStreaming)
                {
                    SimulatedBoard.StartStreaming(feature == EStreamingFeature.e_AlgoStreaming);
                }
                else
                {
                    SimulatedBoard.StopStreaming();
                }
            }
        }
    }

    /// <summary>
    /// Feature numbers and value codes of Protocol.Controlsupdate. values[0] is on (1) or off (0);
    /// values[1] is VDDn (supply switch n; VDD1 is VDD, VDD2 is VDDIO), INT_n (multi-IO line n-1) or
    /// the code of the setting; HOST_INTERFACE_CONFIG carries SPI mode, length and speed in [1..3].
    /// Feature 32 carries the analog readings AX, AY, AZ, AMUX in [1..4].
    /// </summary>
    public static class ControlFeature
    {
        public const byte SENSOR_VDD_CONTROL = 1;
        public const byte SENSOR_IO_DIR = 2;
        public const byte SENSOR_IO_PIN = 3;
        public const byte SPI_MODE = 4;
        public const byte SPI_LENGTH = 5;
        public const byte SPI_SPEED = 6;
        public const byte I2C_SPEED = 7;
        public const byte HOST_INTERFACE_CONFIG = 8;

        public const ushort VDD1 = 1, VDD2 = 2, VDD3 = 3, VDD4 = 4, VDD5 = 5, VDD6 = 6, VDD7 = 7, VDD8 = 8, VDD9 = 9;
        public const ushort INT_1 = 1, INT_2 = 2, INT_3 = 3, INT_4 = 4, INT_5 = 5, INT_6 = 6, INT_7 = 7, INT_8 = 8, INT_9 = 9;
    }
    #endregion

    #region Enums
    public enum ECommand : byte
    {
        GET_COMMAND = 22,
        GETREPLYSENSORRESULT = 34
    }

    public enum ESensorInterface : byte
    {
        I2C = 0,
        SPI = 1
    }

    public enum ESensorGeneralSettingsMode : byte
    {
        SettingForSingleAndMultiSensorMode = 1
    }

    /// <summary>
    /// Bus of a streamed sensor; both names select the chip by its I2C address.
    /// </summary>
    public enum ESensorAndChipSelect : byte
    {
        I2C = 0,
        I2CSelect = I2C
    }

    /// <summary>
    /// Unit of a streaming period: Milliseconds and Nano carry microseconds, Seconds and Micro
    /// milliseconds (the callers send times under 1 ms multiplied by 1000 under the first name).
    /// </summary>
    public enum ESamplingTimeUnit : byte
    {
        Milliseconds = 0,
        Seconds = 1,
        Nano = Milliseconds,
        Micro = Seconds
    }

    public enum PreORPost : byte
    {
        Post = 1
    }

    public enum PrePostOperationID : byte
    {
        StreamingPostOperation = 1
    }

    public enum EStreamingFeature : byte
    {
        StreamingDataForAllEnabledSensors = 0,
        e_AlgoStreaming = 1
    }

    public enum ESamples : byte
    {
        OFF = 0,
        Continuous = 1,
        SamplesTillReset = 2,
        SamplesConAlgoStreaming = 3
    }

    public enum CommandHeaderType : byte
    {
        Normal = 0,
        SetConfigurationParams = 1
    }

    /// <summary>
    /// SPI mode code, as the board reports it.
    /// </summary>
    public enum ESPIMode : ushort
    {
    }

    /// <summary>
    /// SPI word length code, as the board reports it.
    /// </summary>
    public enum ESPILength : ushort
    {
    }

    /// <summary>
    /// SPI clock code, as the board reports it: 0 is 1 MHz, each step doubles it, up to 8 MHz.
    /// </summary>
    public enum ESPISpeed : ushort
    {
    }

    /// <summary>
    /// I2C clock code, as the board reports it: 0 is 100 kHz, 1 is 400 kHz, 2 and up 1 MHz.
    /// </summary>
    public enum EI2CSpeed : ushort
    {
    }

    public enum EONOFF : byte
    {
        ON = 1
    }

    /// <summary>
    /// Multi-IO lines as mask bits.
    /// </summary>
    public enum MultioIOMASKS : ushort
    {
        MultiIO_6 = 1 << 6,
        MultiIO_7 = 1 << 7
    }

    /// <summary>
    /// Analog switches by multi-IO line number.
    /// </summary>
    public enum AswMultiIO : byte
    {
        MuliIO_6 = 6,
        MuliIO_7 = 7
    }

    /// <summary>
    /// Multi-IO lines by number.
    /// </summary>
    public enum MultiIO : byte
    {
        MultiIO_6 = 6,
        MultiIO_7 = 7
    }

    /// <summary>
    /// Chip-select pins by the names the configuration gives them; the value is the ESensorInterfaceCS.
    /// </summary>
    public enum EChipSelect : byte
    {
        cs = 1
    }

    public enum ESensorInterfaceCS : byte
    {
        I2CSelect = 0,
        SensorInterface_1 = 1
    }

    public enum TimeStampRequirement : byte
    {
        TimeStampDisable = 0,
        TimeStampEnable = 1
    }

    public enum ReadingChunkMode : byte
    {
        InterruptDriven = 0
    }
    #endregion

    #region Settings records
    /// <summary>
    /// Streaming settings of one accelerometer or gyroscope.
    /// </summary>
    public struct SSensorStreamingSetting
    {
        public SSensorDetails SensorDetails;
        public byte SensorID;
        public byte SensorCommandSize;
        public ESensorAndChipSelect SensorInterface;
        public EONOFF AnalogSwitchState;
        public ushort DeviceAddress;
        public ushort SamplingTime;
        public ESamplingTimeUnit SamplingTimeUnits;
        public bool IsPrePostOperationRequired;
    }

    /// <summary>
    /// Registers streamed for an accelerometer or gyroscope: AccelCount data registers from
    /// AccelAddress, followed by the status and interrupt registers.
    /// </summary>
    public struct SSensorDetails
    {
        public byte AccelAddress;
        public byte AccelCount;
        public byte StatusRegisterCount;
        public byte NoofInterrupts;
    }

    /// <summary>
    /// Streaming settings of one magnetometer.
    /// </summary>
    public struct SMagStreamingSetting
    {
        public SMagSensorDetails SensorDetails;
        public byte SensorID;
        public byte SensorCommandSize;
        public ESensorAndChipSelect SensorInterface;
        public EONOFF AnalogSwitchState;
        public ushort DeviceAddress;
        public ushort SamplingTime;
        public ESamplingTimeUnit SamplingTimeUnits;
        public bool IsPrePostOperationRequired;
    }

    /// <summary>
    /// Registers streamed for a magnetometer: MagCount data registers from MagAddress, followed by the
    /// status and interrupt registers.
    /// </summary>
    public struct SMagSensorDetails
    {
        public byte MagAddress;
        public byte MagCount;
        public byte StatusRegisterCount;
        public byte NoofInterrupts;
    }

    /// <summary>
    /// A register write the board makes around each streamed read of the sensor.
    /// </summary>
    public struct PrePostOperation
    {
        public byte SensorID;
        public PreORPost OperationID;
        public PrePostOperationID CommandIdentifier;
        public byte RegisterAddress;
        public byte Count;
        public byte[] Data;
    }

    /// <summary>
    /// Synchronous BMI streaming: one block of data registers and the status register.
    /// </summary>
    public struct SSynchronousStreamingSetting
    {
        public byte SensorID;
        public TimeStampRequirement TimeStamp;
        public ESensorAndChipSelect SensorInterface;
        public MultiIO DataReadyLine;
        public ushort DeviceAddress;
        public SStreamDetails StreamDetails;
    }

    /// <summary>
    /// Registers of a synchronous BMI stream.
    /// </summary>
    public struct SStreamDetails
    {
        public byte DataRegisterAddress;
        public byte DataCount;
        public byte StatusRegisterAddress;
        public byte StatusRegisterCount;
        public byte NoofInterrupts;
    }

    /// <summary>
    /// Chunked BMI streaming: several blocks of registers read one after the other.
    /// </summary>
    public struct SSynchronousChunkDataStreamingSetting
    {
        public ReadingChunkMode ChunkMode;
        public byte SensorID;
        public ESensorInterfaceCS SensorInterface;
        public TimeStampRequirement TimeStamp;
        public List<ChunkDataSettingdetails> StreamDetails;
        public ushort DeviceAddress;
        public MultiIO DataReadyLine;
        public byte NumberofChunkstoRead;
        public ushort TimeOut;
        public byte NoofInterrupts;
        public byte DelayToObtainSensorData;
    }

    /// <summary>
    /// One chunk: NoofDataRegisters registers from DataRegisterStartAddress.
    /// </summary>
    public class ChunkDataSettingdetails
    {
        public byte DataRegisterStartAddress;
        public byte NoofDataRegisters;
    }
    #endregion
}
