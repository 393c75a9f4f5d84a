/*
 * Keeps System.Threading timers keyed by T under one lock. A subclass registers each key with
 * CreateTimer before StartTimer or StopTimer can act on it, and Destroy disposes them all.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace prineTia.Framework
{
    /// <summary>
    /// One-shot timers by key: CreateTimer gives a key its period and handler, StartTimer (re)arms
    /// it, StopTimer disarms it; on expiry the handler is raised once.
    /// </summary>
    public class xTimerBox<T>
    {
        private class TimerEntry
        {
            public Timer Timer;
            public int Seconds;
        }

        private readonly Dictionary<T, TimerEntry> m_timers = new Dictionary<T, TimerEntry>();

        protected void CreateTimer(T key_, int seconds_, EventHandler<EventArgs> handler_)
        {
            var entry = new TimerEntry { Seconds = seconds_ };
            // Created disarmed with no period, so it fires only after StartTimer and at most once
            // per arming. The handler runs on a thread-pool thread with the box as sender.
            entry.Timer = new Timer(_ => handler_?.Invoke(this, EventArgs.Empty), null, Timeout.Infinite, Timeout.Infinite);
            lock (m_timers)
                m_timers[key_] = entry;
        }

        public void StartTimer(T key_)
        {
            lock (m_timers)
                if (m_timers.TryGetValue(key_, out var entry))
                    entry.Timer.Change(entry.Seconds * 1000, Timeout.Infinite);
        }

        public void StopTimer(T key_)
        {
            lock (m_timers)
                if (m_timers.TryGetValue(key_, out var entry))
                    entry.Timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Destroy()
        {
            lock (m_timers)
            {
                foreach (var entry in m_timers.Values)
                    entry.Timer.Dispose();
                m_timers.Clear();
            }
        }
    }
}
