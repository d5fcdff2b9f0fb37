/*
 * Declares a serializable exception that carries a message, a struct holding minimum and maximum
 * periods, and a mode choosing one-shot or fixed-interval timer events.
 */
using System;

namespace AlgoPluginDataManager
{

    [Serializable()]
    public class TimerStartFailsException : System.ApplicationException
    {
        public TimerStartFailsException(string message)
            : base(message)
        {

        }
    }
    public struct Capabilities {
	    public int _minPeriod;
	    public int _maxPeriod;
    }

    public enum Mode
    {
	    OneTimeTimerEvent,
	    FixedIntervalTimerEvent
    }
}
