// Stand-in internals: the simulated sensor board behind the BSTProtocol, BSTAsics, BSTBoard and
// BSTSensors stand-ins, in place of the real board, which can't be had here. It holds the chips of a
// board file, answers register reads and sends its reports on one background thread (as the real
// board does), and streams packets from a second one.
//
// Board file: the path in the environment variable SENSOR_BOARD_FILE, or else DefaultBoard.xml next to
// StandIns.dll. Numbers are decimal, or hex with "0x".
//   <board>
//     <chip address="0x68" spi="true" data="0x12,0x0C,0x04" status="0x1B">
//       <register address="0x00" value="0xD1"/>
//       <sample>80 -150 16390  4 -3 2  -118 87 -305</sample>
//     </chip>
//   </board>
// address: the chip's I2C address. spi="true": the chip also answers asics selected on SPI.
// register: a starting register value (all others start at 0).
// sample: one raw sample, X Y Z per sensor (signed 16-bit); each streaming tick writes the next one
//   (wrapping at the end) into the data registers: the Nth triple as X, Y, Z little-endian from the
//   Nth address in data. status (optional): the register that then gets bit 7 for the first triple
//   written, bit 6 for the second and bit 5 for the third.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BSTAsics;

namespace BSTProtocol
{
    /// <summary>
    /// The simulated board: chips, register access, reports and streaming.
    /// </summary>
    internal static class SimulatedBoard
    {
        #region Declarations
        /// <summary>
        /// Feature number of the analog readings report.
        /// </summary>
        internal const byte AnalogReadings = 32;

        private const string BoardFileVariable = "SENSOR_BOARD_FILE";
        private const int ReplyDelayMs = 2;
        private const double DefaultPeriodMs = 10;
        private const byte SensorPacketMarker = 134;
        private const byte BmiPacketMarker = 0x8A;
        private const int SensorDataStart = 5;
        private const int BmiStatusPosition = 10;
        private const int BmiDataStart = 11;

        /// <summary>
        /// Packets streamed and not read yet.
        /// </summary>
        internal static readonly ConcurrentQueue<byte[]> Packets = new ConcurrentQueue<byte[]>();

        private static readonly object _lock = new object();
        private static readonly BlockingCollection<Action> _outbox = new BlockingCollection<Action>();
        private static readonly List<Chip> _chips;
        private static readonly List<StreamBlock> _blocks = new List<StreamBlock>();
        private static readonly Dictionary<byte, PrePostOperation> _prePostOperations = new Dictionary<byte, PrePostOperation>();
        private static SSynchronousStreamingSetting? _bmiStream;
        private static SSynchronousChunkDataStreamingSetting? _chunkStream;
        private static bool _bmiLayout;
        private static double _periodMs = DefaultPeriodMs;
        private static Thread _streamThread;
        private static volatile bool _streaming;
        #endregion

        static SimulatedBoard()
        {
            string path = Environment.GetEnvironmentVariable(BoardFileVariable);
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(SimulatedBoard).Assembly.Location), "DefaultBoard.xml");
            }
            _chips = XDocument.Load(path).Root.Elements("chip").Select(element => new Chip(element)).ToList();
            new Thread(Dispatch) { IsBackground = true, Name = "Simulated board" }.Start();
        }

        #region Register access and reports
        /// <summary>
        /// Writes a register of the asic's chip, if there is one.
        /// </summary>
        internal static void WriteRegister(Asic asic, byte register, byte value)
        {
            lock (_lock)
            {
                Chip chip = ChipFor(asic);
                if (chip != null)
                {
                    chip.Registers[register] = value;
                }
            }
        }

        /// <summary>
        /// Reads count registers of the asic's chip now and sends them as a memory-map reply. Without
        /// a chip nobody answers.
        /// </summary>
        internal static void ReadRegisters(Asic asic, byte start, int count)
        {
            byte[] reply;
            lock (_lock)
            {
                Chip chip = ChipFor(asic);
                if (chip == null)
                {
                    return;
                }
                reply = new byte[6 + count];
                reply[0] = (byte)ECommand.GET_COMMAND;
                reply[1] = asic.SensorID;
                reply[2] = start;
                reply[3] = (byte)count;
                reply[4] = (byte)asic.SelectedSensorInterface;
                reply[5] = 1;
                chip.CopyTo(start, count, reply, 6);
            }
            _outbox.Add(() => Protocol.RaiseMemoryMapUpdate(reply));
        }

        /// <summary>
        /// Sends a Controlsupdate report.
        /// </summary>
        internal static void Report(byte feature, params ushort[] values)
        {
            _outbox.Add(() => Protocol.RaiseControlsupdate(feature, values));
        }

        /// <summary>
        /// Reports direction and level of each of the nine multi-IO lines in the mask.
        /// </summary>
        internal static void ConfigureMultiIO(int mask, int direction, int level)
        {
            for (int line = 0; line < 9; line++)
            {
                if (((mask >> line) & 1) == 1)
                {
                    Report(ControlFeature.SENSOR_IO_DIR, (ushort)((direction >> line) & 1), (ushort)(line + 1));
                    Report(ControlFeature.SENSOR_IO_PIN, (ushort)((level >> line) & 1), (ushort)(line + 1));
                }
            }
        }
        #endregion

        #region Streaming settings
        /// <summary>
        /// Starts a new per-sensor set-up with the period in milliseconds (10 ms when it is 0).
        /// </summary>
        internal static void SetPeriod(double periodMs)
        {
            lock (_lock)
            {
                _blocks.Clear();
                _prePostOperations.Clear();
                _periodMs = periodMs > 0 ? periodMs : DefaultPeriodMs;
            }
        }

        /// <summary>
        /// Appends a sensor's registers to the per-sensor packet.
        /// </summary>
        internal static void AddStreamBlock(byte sensorId, ushort address, byte register, int count, bool prePost)
        {
            lock (_lock)
            {
                _blocks.Add(new StreamBlock { SensorId = sensorId, Address = address, Register = register, Count = count, PrePost = prePost });
            }
        }

        internal static void SetPrePostOperation(PrePostOperation operation)
        {
            lock (_lock)
            {
                _prePostOperations[operation.SensorID] = operation;
            }
        }

        /// <summary>
        /// Sets the synchronous BMI packet. BMI set-ups carry no period: the board streams them every
        /// 10 ms, the 100 Hz BMISensorManager sets on the chip.
        /// </summary>
        internal static void SetBmiStream(SSynchronousStreamingSetting settings)
        {
            lock (_lock)
            {
                _bmiStream = settings;
                _chunkStream = null;
                _periodMs = DefaultPeriodMs;
            }
        }

        /// <summary>
        /// Sets the chunked BMI packet, streamed every 10 ms.
        /// </summary>
        internal static void SetChunkStream(SSynchronousChunkDataStreamingSetting settings)
        {
            lock (_lock)
            {
                _chunkStream = settings;
                _bmiStream = null;
                _periodMs = DefaultPeriodMs;
            }
        }
        #endregion

        #region Streaming
        /// <summary>
        /// Drops waiting packets and streams the BMI packet or the per-sensor packet.
        /// </summary>
        internal static void StartStreaming(bool bmiLayout)
        {
            StopStreaming();
            byte[] stale;
            while (Packets.TryDequeue(out stale))
            {
            }
            _bmiLayout = bmiLayout;
            _streaming = true;
            _streamThread = new Thread(Stream) { IsBackground = true, Name = "Simulated board streaming" };
            _streamThread.Start();
        }

        internal static void StopStreaming()
        {
            _streaming = false;
            if (_streamThread != null)
            {
                _streamThread.Join();
                _streamThread = null;
            }
        }

        /// <summary>
        /// Queues one packet per period, catching up when the thread wakes late.
        /// </summary>
        private static void Stream()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double dueMs = 0;
            while (_streaming)
            {
                while (dueMs <= clock.Elapsed.TotalMilliseconds)
                {
                    byte[] packet;
                    lock (_lock)
                    {
                        packet = !_bmiLayout ? SensorPacket() : _chunkStream.HasValue ? ChunkPacket() : BmiPacket();
                        dueMs += _periodMs;
                    }
                    if (packet != null)
                    {
                        Packets.Enqueue(packet);
                    }
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Marker 134 at [4]; from [5] each sensor's registers in the order the settings came, each
        /// chip moved to its next sample first and given its post-operation write after.
        /// </summary>
        private static byte[] SensorPacket()
        {
            byte[] packet = new byte[SensorDataStart + _blocks.Sum(block => block.Count)];
            packet[4] = SensorPacketMarker;
            int position = SensorDataStart;
            foreach (StreamBlock block in _blocks)
            {
                Chip chip = ChipAt(block.Address);
                if (chip != null)
                {
                    chip.WriteNextSample();
                    chip.CopyTo(block.Register, block.Count, packet, position);
                    PrePostOperation operation;
                    if (block.PrePost && _prePostOperations.TryGetValue(block.SensorId, out operation) && operation.OperationID == PreORPost.Post)
                    {
                        for (int i = 0; i < operation.Count; i++)
                        {
                            chip.Registers[(operation.RegisterAddress + i) & 0xFF] = operation.Data[i];
                        }
                    }
                }
                position += block.Count;
            }
            return packet;
        }

        /// <summary>
        /// Marker 0x8A at [4], the status register at [10], the data registers from [11].
        /// </summary>
        private static byte[] BmiPacket()
        {
            if (!_bmiStream.HasValue)
            {
                return null;
            }
            SStreamDetails details = _bmiStream.Value.StreamDetails;
            byte[] packet = new byte[BmiDataStart + details.DataCount];
            packet[4] = BmiPacketMarker;
            Chip chip = ChipAt(_bmiStream.Value.DeviceAddress);
            if (chip != null)
            {
                chip.WriteNextSample();
                chip.CopyTo(details.StatusRegisterAddress, details.StatusRegisterCount, packet, BmiStatusPosition);
                chip.CopyTo(details.DataRegisterAddress, details.DataCount, packet, BmiDataStart);
            }
            return packet;
        }

        /// <summary>
        /// Marker 0x8A at [4]; from [11] the chunks one after the other, then the chip's status
        /// register (at [27] for the I2C chunks of 15 and 1 registers).
        /// </summary>
        private static byte[] ChunkPacket()
        {
            SSynchronousChunkDataStreamingSetting settings = _chunkStream.Value;
            byte[] packet = new byte[BmiDataStart + settings.StreamDetails.Sum(chunk => chunk.NoofDataRegisters) + 1];
            packet[4] = BmiPacketMarker;
            Chip chip = settings.SensorInterface == ESensorInterfaceCS.I2CSelect
                ? ChipAt(settings.DeviceAddress)
                : _chips.FirstOrDefault(c => c.Spi);
            if (chip != null)
            {
                chip.WriteNextSample();
                int position = BmiDataStart;
                foreach (ChunkDataSettingdetails chunk in settings.StreamDetails)
                {
                    chip.CopyTo(chunk.DataRegisterStartAddress, chunk.NoofDataRegisters, packet, position);
                    position += chunk.NoofDataRegisters;
                }
                if (chip.StatusRegister >= 0)
                {
                    packet[position] = chip.Registers[chip.StatusRegister];
                }
            }
            return packet;
        }
        #endregion

        #region Private Methods
        private static void Dispatch()
        {
            foreach (Action send in _outbox.GetConsumingEnumerable())
            {
                Thread.Sleep(ReplyDelayMs);
                send();
            }
        }

        private static Chip ChipFor(Asic asic)
        {
            return asic.SelectedSensorInterface == ESensorInterface.SPI ? _chips.FirstOrDefault(c => c.Spi) : ChipAt(asic.I2CAddress);
        }

        private static Chip ChipAt(int address)
        {
            return _chips.FirstOrDefault(c => c.Address == address);
        }

        private static int ParseNumber(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt32(text.Substring(2), 16)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Nested types
        /// <summary>
        /// One sensor's registers in the per-sensor packet.
        /// </summary>
        private struct StreamBlock
        {
            public byte SensorId;
            public int Address;
            public byte Register;
            public int Count;
            public bool PrePost;
        }

        /// <summary>
        /// A chip of the board file.
        /// </summary>
        private sealed class Chip
        {
            public readonly int Address;
            public readonly bool Spi;
            public readonly int StatusRegister = -1;
            public readonly byte[] Registers = new byte[256];
            private readonly int[] _dataRegisters;
            private readonly List<short[]> _samples;
            private int _next;

            public Chip(XElement element)
            {
                Address = ParseNumber((string)element.Attribute("address"));
                Spi = (bool?)element.Attribute("spi") ?? false;
                if (element.Attribute("status") != null)
                {
                    StatusRegister = ParseNumber((string)element.Attribute("status"));
                }
                _dataRegisters = ((string)element.Attribute("data") ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseNumber).ToArray();
                foreach (XElement register in element.Elements("register"))
                {
                    Registers[ParseNumber((string)register.Attribute("address"))] = (byte)ParseNumber((string)register.Attribute("value"));
                }
                _samples = element.Elements("sample")
                    .Select(sample => sample.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Select(value => short.Parse(value, CultureInfo.InvariantCulture)).ToArray())
                    .ToList();
            }

            /// <summary>
            /// Writes the next sample into the data registers and sets the status bits.
            /// </summary>
            public void WriteNextSample()
            {
                if (_samples.Count == 0)
                {
                    return;
                }
                short[] sample = _samples[_next];
                _next = (_next + 1) % _samples.Count;
                int ready = 0;
                for (int block = 0; block < _dataRegisters.Length && 3 * block + 2 < sample.Length; block++)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        short value = sample[3 * block + i / 2];
                        Registers[(_dataRegisters[block] + i) & 0xFF] = (byte)(i % 2 == 0 ? value : value >> 8);
                    }
                    ready |= 0x80 >> block;
                }
                if (StatusRegister >= 0)
                {
                    Registers[StatusRegister] = (byte)ready;
                }
            }

            /// <summary>
            /// Copies count registers from start (wrapping at 255) into target at position.
            /// </summary>
            public void CopyTo(int start, int count, byte[] target, int position)
            {
                for (int i = 0; i < count; i++)
                {
                    target[position + i] = Registers[(start + i) & 0xFF];
                }
            }
        }
        #endregion
    }
}
