// Stand-in for the board's sensor-interface library (BSTSensors), which can't be had here: bus timing,
// the mirrors of the board's switch and multi-IO states, and the I2C and SPI set-up, which the
// simulated board (SimulatedBoard.cs) reports back through Protocol.Controlsupdate.
using System;
using System.Collections.Generic;
using BSTProtocol;
using XMLConfigData;

namespace BSTSensors
{
    /// <summary>
    /// Bus settings and the time a transfer takes on the bus.
    /// </summary>
    public static class CInterfaceSelection
    {
        private static readonly int[] I2CClockHz = { 100000, 400000, 1000000 };
        private static readonly int[] SpiClockHz = { 1000000, 2000000, 4000000, 8000000 };

        public static ESPIMode SPIMODE { get; set; }

        public static ESPILength SPILength { get; set; }

        public static ESPISpeed SPISPEED { get; set; }

        public static EI2CSpeed I2CSPEED { get; set; }

        /// <summary>
        /// Gets the time in milliseconds that reading numberOfBytes registers takes on the bus at its
        /// clock: on I2C 9 bits per byte, plus the address and register bytes; on SPI 8 bits per
        /// byte, plus the register byte. The analog switch does not change the time.
        /// </summary>
        /// <param name="sensorInterface">Bus of the sensor.</param>
        /// <param name="numberOfBytes">Registers read per sample.</param>
        /// <param name="aswState">Analog switch state.</param>
        public static double MinSamplingTime(ESensorInterface sensorInterface, byte numberOfBytes, byte aswState)
        {
            if (sensorInterface == ESensorInterface.SPI)
            {
                return (numberOfBytes + 1) * 8 * 1000.0 / SpiClockHz[Math.Min((int)SPISPEED, SpiClockHz.Length - 1)];
            }
            return (numberOfBytes + 2) * 9 * 1000.0 / I2CClockHz[Math.Min((int)I2CSPEED, I2CClockHz.Length - 1)];
        }
    }

    /// <summary>
    /// The board's analog readings and switch and multi-IO states, as SensorManager mirrors them from
    /// the board's reports, and the commands that change switches and multi-IO lines.
    /// </summary>
    public static class CSensorGeneralSettings
    {
        public static readonly AnalogSwitchStates oAsw = new AnalogSwitchStates();

        public static readonly MultiIOStates oIODir = new MultiIOStates();

        public static readonly MultiIOStates oIOPin = new MultiIOStates();

        public static ushort AX { get; set; }

        public static ushort AY { get; set; }

        public static ushort AZ { get; set; }

        public static ushort AMUX { get; set; }

        /// <summary>
        /// Sets direction and level of the lines in the mask (bit n is line n); the board reports
        /// each line as SENSOR_IO_DIR and SENSOR_IO_PIN.
        /// </summary>
        public static void SetMultiIOConfig(MultioIOMASKS mask, ushort direction, ushort level)
        {
            SimulatedBoard.ConfigureMultiIO((ushort)mask, direction, level);
        }

        /// <summary>
        /// Switches the analog switch of a multi-IO line; the board reports it as SENSOR_VDD_CONTROL
        /// with VDDn, n being the line number plus one.
        /// </summary>
        public static void SetAsw(EONOFF state, AswMultiIO line)
        {
            SimulatedBoard.Report(ControlFeature.SENSOR_VDD_CONTROL, (ushort)state, (ushort)((int)line + 1));
        }
    }

    /// <summary>
    /// States of the nine analog switches.
    /// </summary>
    public class AnalogSwitchStates
    {
        public bool AswMultiIO0, AswMultiIO1, AswMultiIO2, AswMultiIO3, AswMultiIO4, AswMultiIO5, AswMultiIO6, AswMultiIO7, AswMultiIO8;
    }

    /// <summary>
    /// One bit per multi-IO line (direction or level).
    /// </summary>
    public class MultiIOStates
    {
        public bool MultiIO0, MultiIO1, MultiIO2, MultiIO3, MultiIO4, MultiIO5, MultiIO6, MultiIO7, MultiIO8;
    }

    /// <summary>
    /// Sets the board's I2C bus up.
    /// </summary>
    public class I2CCommunicationSetup
    {
        private readonly ushort _speed;

        public I2CCommunicationSetup()
        {
        }

        /// <summary>
        /// Prepares the set-up of the bus for the asics at the given clock code (EI2CSpeed).
        /// </summary>
        public I2CCommunicationSetup(List<AsicConfiguredData> asics, string i2cSpeed)
        {
            _speed = Convert.ToUInt16(i2cSpeed);
        }

        /// <summary>
        /// Sets the bus up; the board reports the clock as I2C_SPEED. The options are false at every
        /// call and the simulated bus needs neither.
        /// </summary>
        public void Initialise(bool firstOption, bool secondOption)
        {
            SimulatedBoard.Report(ControlFeature.I2C_SPEED, 1, _speed);
        }
    }

    /// <summary>
    /// Sets the board's SPI bus up.
    /// </summary>
    public class SPICommunicationSetup
    {
        private readonly ushort _mode;
        private readonly ushort _length;
        private readonly ushort _speed;

        /// <summary>
        /// Prepares the set-up of the bus for the asics with the given mode, word length and clock
        /// codes.
        /// </summary>
        public SPICommunicationSetup(List<AsicConfiguredData> asics, string spiMode, string spiLength, string spiSpeed)
        {
            _mode = Convert.ToUInt16(spiMode);
            _length = Convert.ToUInt16(spiLength);
            _speed = Convert.ToUInt16(spiSpeed);
        }

        /// <summary>
        /// Sets the bus up; the board reports it as HOST_INTERFACE_CONFIG. The options are false at
        /// every call and the simulated bus needs neither.
        /// </summary>
        public void Initialise(bool firstOption, bool secondOption)
        {
            SimulatedBoard.Report(ControlFeature.HOST_INTERFACE_CONFIG, 1, _mode, _length, _speed);
        }
    }
}
