using System;
using BSTSensors;
using BSTProtocol;

namespace AlgoPluginDataManager
{
    /// <summary>
    /// Base class for a single sensor's stream. Its position and byte count decide where that
    /// sensor's bytes sit in each packet.
    /// </summary>
    public abstract class Streaming
    {
        public abstract void StreamingDataProcessing(byte[] packetData);
        public abstract void DefaultStreamingSettings(byte modeValue);
        public abstract void SendStreamingSettings(byte modeValue);

        /// <summary>
        /// GCD function
        /// </summary>
        /// <param name="dvalue1"></param>
        /// <param name="dvalue2"></param>
        /// <returns></returns>
        public static double CalculateGCD(double dvalue1, double dvalue2)
        {
            double dvalTemp;
            while (dvalue2 != 0)
            {
                dvalTemp = dvalue1 % dvalue2;
                dvalue1 = dvalue2;
                dvalue2 = dvalTemp;
            }
            return (dvalue1);
        }

        /// <summary>
        /// Calculate the sampling for the streaming
        /// </summary>
        /// <param name="rate"></param>
        /// <param name="numberOfBytes"></param>
        /// <param name="aswState"></param>
        /// <param name="sensorInterface"></param>
        /// <returns></returns>
        protected double CalculateSamplingTime(double rate, byte numberOfBytes, byte aswState, BSTProtocol.ESensorInterface sensorInterface)
        {
            double samplingTime = 1f / rate;
            samplingTime = samplingTime * 1000f;

            double minSamplingTime = CInterfaceSelection.MinSamplingTime(sensorInterface, numberOfBytes, aswState);
            if (samplingTime < minSamplingTime)
            {
                samplingTime = minSamplingTime;
            }

            if (samplingTime < 0.25)
            {
                samplingTime = 0.25d;
            }
            else
            {
                int count = (int)Math.Ceiling(samplingTime / 0.25);
                samplingTime = count * 0.25;
            }

            if (samplingTime >= 1)
            {
                samplingTime = Math.Round(samplingTime);
            }
            else
            {
                samplingTime = Math.Round(samplingTime, 3);
            }

            return samplingTime;
        }

        public byte StartingPosition { get; set; }
        public Double SamplingRate { get; set; }
        public Byte NumberOfBytes { get; set; }
        public Double SamplingTime { get; set; }
    }
}
