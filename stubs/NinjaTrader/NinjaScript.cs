// Stands in for NinjaTrader 8's platform API: NinjaTrader.NinjaScript, only what the add-on calls.
using System;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript
{
    /// <summary>The lifecycle states a NinjaScript object moves through.</summary>
    public enum State
    {
        SetDefaults,
        Configure,
        Terminated
    }

    /// <summary>
    /// Base of an add-on. The platform (here: the host) moves its <see cref="State"/> and tells
    /// it about windows; the add-on reacts in the overrides.
    /// </summary>
    public abstract class AddOnBase
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public State State { get; private set; }

        /// <summary>Host: sets <see cref="State"/> and calls <see cref="OnStateChange"/>.</summary>
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        /// <summary>Host: a platform window was created; calls <see cref="OnWindowCreated"/>.</summary>
        public void NotifyWindowCreated(Window window) => OnWindowCreated(window);

        /// <summary>Host: a platform window is going away; calls <see cref="OnWindowDestroyed"/>.</summary>
        public void NotifyWindowDestroyed(Window window) => OnWindowDestroyed(window);

        protected virtual void OnStateChange() { }

        protected virtual void OnWindowCreated(Window window) { }

        protected virtual void OnWindowDestroyed(Window window) { }
    }

    /// <summary>One message written to the platform log.</summary>
    public sealed class LogEntry
    {
        public LogEntry(DateTime time, string message, LogLevel level)
        {
            Time = time;
            Message = message;
            Level = level;
        }

        public DateTime Time { get; }

        public string Message { get; }

        public LogLevel Level { get; }

        public override string ToString() => Time.ToString("HH:mm:ss.fff") + " " + Level + " " + Message;
    }

    /// <summary>Platform services for NinjaScript code.</summary>
    public static class NinjaScript
    {
        /// <summary>Everything written with <see cref="Log"/>, oldest first; a host may read or clear it.</summary>
        public static SyncList<LogEntry> LogEntries { get; } = new SyncList<LogEntry>();

        /// <summary>Writes a message to the platform log, stamped with <see cref="Globals.Now"/>.</summary>
        public static void Log(string message, LogLevel logLevel)
        {
            LogEntries.Add(new LogEntry(Globals.Now, message, logLevel));
        }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>Nothing of this namespace is called; the type only keeps the namespace in existence.</summary>
    public static class NamespacePlaceholder { }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    /// <summary>Nothing of this namespace is called; the type only keeps the namespace in existence.</summary>
    public static class NamespacePlaceholder { }
}
