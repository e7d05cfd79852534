/*
 * Wraps another logger and drops Debug messages that repeat within a fixed window counted from the
 * window's start. All other levels pass straight through.
 */
using System;
using System.Collections.Generic;
using Belriro.Common.Abstractions;

namespace WardMeBruh.Logging
{
    /// <summary>
    /// Deduplicates identical Debug messages within a short time window (50ms).
    /// Prevents log explosion from rapid invalidate→refresh cycles without hiding different messages.
    /// Info/Message/Warning/Error/Fatal are always forwarded immediately.
    /// </summary>
    public class DeduplicatingLog : ILogIt
    {
        private readonly ILogIt _innerLog;
        private readonly object _lock = new object();
        /// <summary>
        /// Start of the current window in Environment.TickCount milliseconds. It is 0 at
        /// construction, so the first call normally opens a new window.
        /// </summary>
        private int _lastTimestamp;
        private const int WindowMs = 50;
        private readonly HashSet<string> _messagesThisWindow = new HashSet<string>(StringComparer.Ordinal);

        public DeduplicatingLog(ILogIt innerLog)
        {
            this._innerLog = innerLog ?? throw new ArgumentNullException(nameof(innerLog));
        }

        public void Debug(string message)
        {
            if (message == null)
            {
                return;
            }

            // Tick subtraction still works across TickCount wraparound because int arithmetic is
            // unchecked by default. For example, if a window starts at 1000, a repeat at 1030 is
            // dropped, while one at 1051 clears the set and is logged.
            var now = Environment.TickCount;
            lock (this._lock)
            {
                if (now - this._lastTimestamp > WindowMs)
                {
                    this._lastTimestamp = now;
                    this._messagesThisWindow.Clear();
                }
                // Add returns false when the message is already in the current window's set.
                if (!this._messagesThisWindow.Add(message))
                {
                    // Identical message within window — skip
                    return;
                }
            }

            // Called outside the lock, so other threads are not held while the inner logger
            // writes.
            this._innerLog.Debug(message);
        }

        public void Info(string message) => this._innerLog.Info(message);
        public void Message(string message) => this._innerLog.Message(message);
        public void Warning(string message) => this._innerLog.Warning(message);
        public void Error(string message) => this._innerLog.Error(message);
        public void Fatal(string message) => this._innerLog.Fatal(message);
    }
}
