/*
 * Configures I2C streaming for a gyroscope ASIC in three steps. DefaultStreamingSettings builds
 * the request and sets the inherited byte count and sampling time, SendStreamingSettings sends it,
 * and StreamingDataProcessing passes packet bytes to the ASIC. The accel-named address and count
 * fields of the sensor details carry this sensor's values, with six data registers.
 * DefaultStreamingSettings has to run first, since the other two read what it stores.
 */
using BSTAsics;
using BSTProtocol;

namespace AlgoPluginDataManager
{
    public class AlgoGyroStreaming : Streaming
    {
        private GyroAsic _objAsic;
        private SSensorStreamingSetting _objStreamingSettings;

        public AlgoGyroStreaming(GyroAsic asicRef)
        {
            _objAsic = asicRef;
            _objStreamingSettings = new SSensorStreamingSetting();
        }

        public override void DefaultStreamingSettings(byte modeValue)
        {
            _objStreamingSettings.SensorDetails = new SSensorDetails();
            _objStreamingSettings.SensorDetails.AccelAddress = 0x02;
            _objStreamingSettings.SensorDetails.AccelCount = 6;
            // The six data registers plus status and interrupt counts give the bytes per sample.
            // The byte cast wraps above 255, and the sum must be set before CalculateSamplingTime
            // reads NumberOfBytes.
            NumberOfBytes = (byte)(_objStreamingSettings.SensorDetails.AccelCount + _objStreamingSettings.SensorDetails.StatusRegisterCount + _objStreamingSettings.SensorDetails.NoofInterrupts);
            _objStreamingSettings.SensorID = _objAsic.SensorID;
            _objStreamingSettings.SensorCommandSize = 13;
            _objStreamingSettings.SensorInterface = ESensorAndChipSelect.I2C;
            _objStreamingSettings.AnalogSwitchState = _objAsic.AnalogSwitchState;
            _objStreamingSettings.DeviceAddress = _objAsic.I2CAddress;
            SamplingTime = CalculateSamplingTime(SamplingRate, NumberOfBytes, (byte)_objStreamingSettings.AnalogSwitchState
                , ESensorInterface.I2C);
            // Sampling times below one second are scaled to whole milliseconds, so 0.125 s becomes
            // 125 ms. Longer times are truncated to whole seconds, so 1.9 s is sent as 1.
            if (SamplingTime < 1.0)
            {
                _objStreamingSettings.SamplingTime = (ushort)(SamplingTime * 1000);
                _objStreamingSettings.SamplingTimeUnits = ESamplingTimeUnit.Milliseconds;
            }
            else
            {
                _objStreamingSettings.SamplingTime = (ushort)SamplingTime;
                _objStreamingSettings.SamplingTimeUnits = ESamplingTimeUnit.Seconds;
            }
            _objStreamingSettings.IsPrePostOperationRequired = false;
        }

        public override void SendStreamingSettings(byte modeValue)
        {
            Protocol.Set.SensorStreamingSettings(_objStreamingSettings);
        }

        public override void StreamingDataProcessing(byte[] packetData)
        {
            // The offset comes from the inherited StartingPosition and the length from the count
            // set in DefaultStreamingSettings, so the span is not set until that method has run.
            _objAsic.AssignData(packetData, StartingPosition, NumberOfBytes);
        }
    }
}
