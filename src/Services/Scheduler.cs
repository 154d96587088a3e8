/*
 * Runs an async callback on a one-shot timer and re-arms it with the delay the callback returns,
 * so runs never overlap and each interval can differ. Returning Never, or disposing, ends the
 * schedule; a callback that throws is logged and retried after the initial due time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Represents a scheduled task. Scheduling starts upon creation and terminates when disposed.
    /// The tick function returns the delay to wait before it runs again.
    /// </summary>
    internal class Scheduler : IDisposable
    {
        /// <summary>
        /// The due time that stops the scheduling.
        /// Return it from the tick function when you don't want to run it again.
        /// </summary>
        public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;
        
        private readonly ILog m_Log;
        private readonly Func<Task<TimeSpan>> m_Ticker;
        private readonly TimeSpan m_DefaultDueTime;
        private readonly Timer m_Timer;
        /// <summary>
        /// Held while m_Disposed is checked and the timer is re-armed or disposed, so a Dispose on
        /// another thread cannot land between the two.
        /// </summary>
        private readonly object m_Lock = new object();
        private bool m_Disposed;

        public Scheduler(string name, Func<Task<TimeSpan>> ticker, TimeSpan dueTime)
        {
            m_Ticker = ticker;
            m_DefaultDueTime = dueTime;
            m_Log = LogManager.GetLogger(Constants.LoggingRepository, $"{nameof(Scheduler)}.{name.Replace(" ", string.Empty)}");
            m_Disposed = false;
            // Created disarmed; Schedule then arms it, or disposes it at once if the initial due
            // time is Never.
            m_Timer = new Timer(OnTick, null, Never, Never);
            Schedule(dueTime);
        }
        
        private void Schedule(TimeSpan dueTime)
        {
            lock (m_Lock)
            {
                if (dueTime == Never)
                {
                    m_Timer.Dispose();
                    m_Disposed = true;
                    return;
                }
                // The infinite period makes each arming fire once; the next arming only happens after
                // the callback finishes.
                if(!m_Disposed)
                    m_Timer.Change(dueTime, Timeout.InfiniteTimeSpan);
            }
        }

        // Async void ok for event handler pattern
        // ReSharper disable once UnusedParameter.Local
        private async void OnTick(object state)
        {
            // Runs on a thread-pool thread; exceptions from the callback are caught in OnTickAsync
            // before they reach this async void.
            Schedule(await OnTickAsync(state));
        }

        private async Task<TimeSpan> OnTickAsync(object state)
        {
            try
            {
                return await m_Ticker();
            }
            catch (Exception exception)
            {
                m_Log.Error("An error occured while executing the scheduled operation", exception);
                // Example: a scheduler created with a 30-minute due time retries 30 minutes after
                // a failure.
                return m_DefaultDueTime;
            }
        }

        public void Dispose()
        {
            lock (m_Lock)
            {
                if (!m_Disposed)
                {
                    m_Timer.Dispose();
                    m_Disposed = true;
                }
            }
        }
    }
}
