/*
 * Passes BMI streaming packets to a BmiAsic and decodes a status byte into flags for
 * accelerometer, gyroscope and magnetometer data. Packet data is handed over from a fixed offset
 * of 11 with a length of NumberOfBytes, a base-class value this class never assigns, so it must be
 * set before packets arrive. CheckStatusByte runs on its own, and callers read the three
 * Is...DataAvailable properties after calling it.
 */
using BSTProtocol;
using AlgoPluginInterface;
using BSTAsics;

namespace AlgoPluginDataManager
{
    public class AlgoBmiStreaming : Streaming
    {
        /// <summary>
        /// The data offset is fixed at 11, whereas the other streaming classes take
        /// StartingPosition.
        /// </summary>
        private const int _dataStartingPosition = 11;
        private BmiAsic _bmiAsic;
        private bool _isMagIntegrated;
        private SSensorStreamingSetting _streamingSettings;

        public AlgoBmiStreaming(BmiAsic asicRef, bool isMagIntegrated = false)
        {
            _bmiAsic = asicRef;
            _isMagIntegrated = isMagIntegrated;
            _streamingSettings = new SSensorStreamingSetting();
        }

        public double AccelSamplingRate
        {
            get;
            set;
        }

        public double GyroSamplingRate
        {
            get;
            set;
        }

        public double MagSamplingRate
        {
            get;
            set;
        }

        /// <summary>
        /// Written only by CheckStatusByte; each flag keeps its last value until the next call.
        /// </summary>
        public bool IsMagDataAvailable
        {
            get;
            set;
        }
		
        public bool IsGyroDataAvailable
        {
            get;
            set;
        }
		
        public bool IsAccelDataAvailable
        {
            get;
            set;
        }

        public override void DefaultStreamingSettings(byte modeValue)
        {
        }

        public override void SendStreamingSettings(byte modeValue)
        {
            Protocol.Set.SensorStreamingSettings(_streamingSettings);
        }

        public override void StreamingDataProcessing(byte[] packetData)
        {
            // Passes offset 11 and NumberOfBytes together, so a count of 15 spans indices 11 to 25
            // of packetData.
            _bmiAsic.AssignData(packetData, _dataStartingPosition, NumberOfBytes);
        }

        /// <summary>
        /// Reads one status byte: bit 7 (0x80) is accelerometer, bit 6 (0x40) gyroscope, bit 5
        /// (0x20) magnetometer. Every call overwrites all three flags; 0xC0 sets accel and gyro and
        /// clears mag. An out-of-range startPosition throws IndexOutOfRangeException.
        /// </summary>
        public void CheckStatusByte(byte[] streamingData,byte startPosition) 
        {
            byte data = streamingData[startPosition];
            // Each test masks a single bit, so the other bits are ignored; 0x1F leaves all three
            // flags false.
            if ((data & 0x80) == 0x80)
            {
                IsAccelDataAvailable = true;
            }
            else
            {
                IsAccelDataAvailable = false;
            }
            if ((data & 0x40) == 0x40)
            {
                IsGyroDataAvailable = true;
            }
            else
            {
                IsGyroDataAvailable = false;
            }
            if ((data & 0x20) == 0x20)
            {
                IsMagDataAvailable = true;
            }
            else
            {
                IsMagDataAvailable = false;
            }
        }
    }
}
