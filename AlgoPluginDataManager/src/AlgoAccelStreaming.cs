/*
 * Sets up I2C streaming for an accelerometer ASIC. DefaultStreamingSettings fills one settings
 * object along with the inherited byte count and sampling time. SendStreamingSettings passes that
 * object to Protocol.Set, and StreamingDataProcessing hands each packet to the ASIC. The settings
 * object starts empty in the constructor, so DefaultStreamingSettings must run before the other
 * two for the request and the byte count to be filled in.
 */
using BSTProtocol;
using BSTAsics;

namespace AlgoPluginDataManager
{
    public class AlgoAccelStreaming : Streaming
    {
        private SSensorStreamingSetting _streamingSettings;
        private AccelAsic _objAsic;

        public AlgoAccelStreaming(AccelAsic asicRef)
        {
            _objAsic = asicRef;
            _streamingSettings = new SSensorStreamingSetting();
        }
        public override void DefaultStreamingSettings(byte modeValue)
        {

            _streamingSettings.SensorDetails = new SSensorDetails();
            _streamingSettings.SensorDetails.AccelAddress = 0x02;
            _streamingSettings.SensorDetails.AccelCount = 7;
            // Bytes per sample are seven data registers plus the status and interrupt register
            // counts, worked out before the sum is handed to CalculateSamplingTime.
            NumberOfBytes = (byte)(_streamingSettings.SensorDetails.AccelCount + _streamingSettings.SensorDetails.StatusRegisterCount + _streamingSettings.SensorDetails.NoofInterrupts);
            _streamingSettings.SensorID = _objAsic.SensorID;
            _streamingSettings.SensorCommandSize = 13;
            _streamingSettings.SensorInterface = ESensorAndChipSelect.I2C;
            _streamingSettings.AnalogSwitchState = _objAsic.AnalogSwitchState;
            _streamingSettings.DeviceAddress = _objAsic.I2CAddress;
            SamplingTime = CalculateSamplingTime(SamplingRate, NumberOfBytes, (byte)_streamingSettings.AnalogSwitchState
                , ESensorInterface.I2C);
            // Times under one second are sent in milliseconds, and the cast drops fractions:
            // 0.0625 s gives 62 ms, while 2.7 s is sent as 2 s.
            if (SamplingTime < 1.0)
            {
                _streamingSettings.SamplingTime = (ushort)(SamplingTime * 1000);
                _streamingSettings.SamplingTimeUnits = ESamplingTimeUnit.Milliseconds;
            }
            else
            {
                _streamingSettings.SamplingTime = (ushort)SamplingTime;
                _streamingSettings.SamplingTimeUnits = ESamplingTimeUnit.Seconds;
            }
            _streamingSettings.IsPrePostOperationRequired = false;
        }
        public override void SendStreamingSettings(byte modeValue)
        {
            Protocol.Set.SensorStreamingSettings(_streamingSettings);
        }
        public override void StreamingDataProcessing(byte[] packetData)
        {
            _objAsic.AssignData(packetData, StartingPosition, NumberOfBytes);
        }
    }
}
