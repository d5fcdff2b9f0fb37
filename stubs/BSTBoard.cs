// Stand-in for the sensor board's power control (BSTBoard), which can't be had here: CBoard switches
// the simulated board's sensor supplies (see SimulatedBoard.cs) and reports them through
// Protocol.Controlsupdate, as the board does.
using System;
using BSTProtocol;

namespace BSTBoard
{
    /// <summary>
    /// Power supplies and slot of the board.
    /// </summary>
    public static class CBoard
    {
        #region Properties
        /// <summary>
        /// Gets or sets the highest VDD in millivolts.
        /// </summary>
        public static int VDDMaxValue { get; set; } = 3600;

        /// <summary>
        /// Gets or sets the lowest VDD in millivolts.
        /// </summary>
        public static int VDDMinValue { get; set; } = 1200;

        /// <summary>
        /// Gets or sets the highest VDDIO in millivolts.
        /// </summary>
        public static int VDDIOMaxValue { get; set; } = 3600;

        /// <summary>
        /// Gets or sets the lowest VDDIO in millivolts.
        /// </summary>
        public static int VDDIOMinValue { get; set; } = 1200;

        /// <summary>
        /// Gets or sets the slot the shuttle sits in, sent as the command header of commands for it.
        /// The simulated board has the one slot 0.
        /// </summary>
        public static byte TargetSlot { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Switches VDD and VDDIO, each kept within its limits. The board reports the switch states as
        /// SENSOR_VDD_CONTROL with VDD1 (VDD) and VDD2 (VDDIO), then its analog readings as feature 32:
        /// AX = VDD and AY = VDDIO in millivolts (0 while off), AZ and AMUX 0.
        /// </summary>
        /// <param name="vddOn">True switches VDD on.</param>
        /// <param name="vdd">VDD in millivolts.</param>
        /// <param name="vddioOn">True switches VDDIO on.</param>
        /// <param name="vddio">VDDIO in millivolts.</param>
        public static void SetVDDVDDIO(bool vddOn, int vdd, bool vddioOn, int vddio)
        {
            ushort vddApplied = (ushort)(vddOn ? Math.Max(VDDMinValue, Math.Min(VDDMaxValue, vdd)) : 0);
            ushort vddioApplied = (ushort)(vddioOn ? Math.Max(VDDIOMinValue, Math.Min(VDDIOMaxValue, vddio)) : 0);
            SimulatedBoard.Report(ControlFeature.SENSOR_VDD_CONTROL, (ushort)(vddOn ? 1 : 0), ControlFeature.VDD1);
            SimulatedBoard.Report(ControlFeature.SENSOR_VDD_CONTROL, (ushort)(vddioOn ? 1 : 0), ControlFeature.VDD2);
            SimulatedBoard.Report(SimulatedBoard.AnalogReadings, (ushort)(vddOn ? 1 : 0), vddApplied, vddioApplied, 0, 0);
        }
        #endregion
    }
}
