using System;
using System.Diagnostics;
using System.Threading;

namespace AlgoPluginDataManager
{
    /// <summary>
    /// Raises Tick every TimePeriod milliseconds, or once for a one-shot timer. A dedicated thread
    /// keeps the ticks on a stopwatch schedule, so a late tick does not shift the ones after it.
    /// </summary>
    public class HighPrecisionTimer : IDisposable
    {
        #region Declarations
        /// <summary>
        /// Shortest and longest period, in milliseconds, that TimerStart accepts.
        /// </summary>
        public static readonly Capabilities Capabilities = new Capabilities { _minPeriod = 1, _maxPeriod = 1000000 };

        /// <summary>
        /// Each start takes a new generation; a thread runs only while its generation is current,
        /// so TimerStop never has to wait for a thread that may be inside a Tick handler.
        /// </summary>
        private volatile int _generation;
        #endregion Declarations

        public event EventHandler Tick;

        public Mode TimerMode { get; set; }

        public int TimerResolution { get; set; }

        public int TimePeriod { get; set; }

        #region public Method
        /// <summary>
        /// Starts ticking at TimePeriod; throws TimerStartFailsException for a period outside the capabilities.
        /// </summary>
        public void TimerStart()
        {
            if (TimePeriod < Capabilities._minPeriod || TimePeriod > Capabilities._maxPeriod)
            {
                throw new TimerStartFailsException("The timer can't start with a period of " + TimePeriod + " ms");
            }
            int generation = ++_generation;
            Thread timerThread = new Thread(() => Run(generation));
            timerThread.IsBackground = true;
            timerThread.Priority = ThreadPriority.Highest;
            timerThread.Start();
        }

        public void TimerStop()
        {
            _generation++;
        }

        public void Dispose()
        {
            TimerStop();
        }
        #endregion

        #region private helper methods
        private void Run(int generation)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long nextTick = TimePeriod;
            while (generation == _generation)
            {
                long wait = nextTick - watch.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                    continue;
                }
                nextTick += TimePeriod;
                EventHandler tick = Tick;
                if (tick != null)
                {
                    tick(this, EventArgs.Empty);
                }
                if (TimerMode == Mode.OneTimeTimerEvent)
                {
                    break;
                }
            }
        }
        #endregion
    }
}
