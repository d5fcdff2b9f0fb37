/*
 * Configures I2C streaming for a magnetometer ASIC, reading a mode byte as a MagModeValue.
 * DefaultStreamingSettings fills the request, the inherited byte count and the sampling time, and
 * marks whether a pre/post operation is needed. SendStreamingSettings sends the request; for
 * forced or regular mode it then waits 100 ms and registers a post operation.
 * StreamingDataProcessing passes packet bytes to the ASIC. Both mode-taking methods test their
 * byte separately, so they need the same value, with DefaultStreamingSettings called first.
 */
using BSTAsics;
using BSTProtocol;
using System.Linq;
using System.Threading;

namespace AlgoPluginDataManager
{
    public class AlgoMagStreaming : Streaming
    {
        /// <summary>
        /// Mode bytes follow declaration order: Suspend 0, ForceMode 1, LowPower 2, Regular 3,
        /// EnhancedRegular 4, HighAccuracy 5.
        /// </summary>
        public enum MagModeValue
        {
            Suspend,
            ForceMode,
            LowPower,
            Regular,
            EnhancedRegular,
            HighAccuracy
        }

        public enum SensorMode : byte
        {
            Normal = 0x00,
            Sleep = 0x01,
            Suspend = 0x02,
            ForceMeasurement = 0x03,
            Reserved = 0x04,
        }

        private MagAsic _objAsic;
        private SMagStreamingSetting _objStreamingSettings;

        public AlgoMagStreaming(MagAsic asicref)
        {
            _objAsic = asicref;
            _objStreamingSettings = new SMagStreamingSetting();
        }

        public override void DefaultStreamingSettings(byte magMode)
        {
            _objStreamingSettings.SensorDetails = new SMagSensorDetails();
            _objStreamingSettings.SensorDetails.MagAddress = 0x42;
            _objStreamingSettings.SensorDetails.MagCount = 9;
            // Nine data registers plus the status and interrupt counts give the bytes each sample
            // takes in a packet, and the sum feeds the sampling-time calculation.
            NumberOfBytes = (byte)(_objStreamingSettings.SensorDetails.MagCount + _objStreamingSettings.SensorDetails.StatusRegisterCount + _objStreamingSettings.SensorDetails.NoofInterrupts);
            _objStreamingSettings.SensorID = _objAsic.SensorID;
            _objStreamingSettings.SensorCommandSize = 13;
            _objStreamingSettings.SensorInterface = ESensorAndChipSelect.I2C;
            _objStreamingSettings.AnalogSwitchState = _objAsic.AnalogSwitchState;
            _objStreamingSettings.DeviceAddress = _objAsic.I2CAddress;
            SamplingTime = CalculateSamplingTime(SamplingRate, NumberOfBytes, (byte)_objStreamingSettings.AnalogSwitchState
                , ESensorInterface.I2C);
            // Below one second the time is sent as truncated milliseconds, so 0.25 s gives 250 ms;
            // otherwise it is sent as truncated seconds.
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
            // The flag is set for forced and regular mode and cleared for the others. Keep the
            // condition in step with SendStreamingSettings.
            if (magMode == (byte)MagModeValue.ForceMode || magMode == (byte)MagModeValue.Regular)
            {
                _objStreamingSettings.IsPrePostOperationRequired = true;
            }
            else
            {
                _objStreamingSettings.IsPrePostOperationRequired = false;
            }
        }

        public override void StreamingDataProcessing(byte[] packetData)
        {
            _objAsic.AssignData(packetData, StartingPosition, NumberOfBytes);
        }

        public override void SendStreamingSettings(byte magMode)
        {
            if (magMode == (byte)MagModeValue.ForceMode || magMode == (byte)MagModeValue.Regular)
            {
                Protocol.Set.SensorStreamingSettings(_objStreamingSettings);
                // Joining the current thread with a timeout blocks it for 100 ms between sending
                // the settings and sending the post operation.
                Thread.CurrentThread.Join(100);
                // The post operation is tied to this sensor and marked as a streaming post step.
                // It writes one byte, 0x02, to register 0x4c, with Count 1 matching the
                // one-element Data array.
                PrePostOperation prePostOpstreamingSettings = new PrePostOperation();
                byte[] tempData = new byte[1];
                prePostOpstreamingSettings.SensorID = _objAsic.SensorID;
                prePostOpstreamingSettings.OperationID = PreORPost.Post;
                prePostOpstreamingSettings.CommandIdentifier = PrePostOperationID.StreamingPostOperation;
                prePostOpstreamingSettings.RegisterAddress = 0x4c;
                prePostOpstreamingSettings.Count = 1;
                tempData[0] = 0x02;
                prePostOpstreamingSettings.Data = tempData;
                Protocol.Set.PrePostOperationSettings(prePostOpstreamingSettings);
            }
            else
            {
                // Other modes send only the streaming settings, with no delay and no post
                // operation.
                Protocol.Set.SensorStreamingSettings(_objStreamingSettings);
            }
        }
    }
}
