using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Keeps sessions in memory keyed by session id, and a timer deletes those past their deadline.
    /// Deadlines are milliseconds on the monotonic Stopwatch clock, so wall-clock changes neither
    /// expire nor extend sessions.
    /// </summary>
    public class SessionManager : IDisposable
    {
        #region DLL Imports

        /// <summary>
        /// retrieves the number of milliseconds that have elapsed since the system was started.
        /// </summary>
        /// <returns>
        /// retrieves the number of milliseconds that have elapsed since the system was started.
        /// </returns>
        public static ulong GetTickCount64() => (ulong)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency); // managed monotonic clock in place of kernel32

        #endregion

        #region Fields

        private Timer mDeadSessionDetectionTimer;

        /// <summary>
        /// mRequestLock guards mSessions and mSessionEventHandlerLock guards the handler set.
        /// Handlers run on their own threads under the handler lock only, so a slow handler does
        /// not hold up session requests.
        /// </summary>
        private readonly object mRequestLock = new object();
        private readonly object mSessionEventHandlerLock = new object();
        private Dictionary<string, Session> mSessions = new Dictionary<string, Session>();
        private readonly HashSet<ISessionEvents> mSessionEventHandlers = new HashSet<ISessionEvents>();
        private readonly TimeSpan mDeadSessionDetectionInterval;
        private readonly ulong mSessionKeepAliveTime;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionManager"/> class.
        /// </summary>
        /// <param name="sessionKeepAliveTime">The session keep alive time in seconds.</param>
        public SessionManager(int sessionKeepAliveTime)
        {
            // Converts seconds to milliseconds, e.g. 30 becomes 30000. Convert.ToUInt64 throws
            // OverflowException for a negative result.
            mSessionKeepAliveTime = Convert.ToUInt64(sessionKeepAliveTime * 1000);
            // The sweep interval is the keep-alive capped at 10 seconds: 30 gives 10 s, 5 gives 5
            // s. A session can outlive its deadline by up to one interval.
            mDeadSessionDetectionInterval = new TimeSpan(0, 0, Math.Min(10, sessionKeepAliveTime));
            // A due time of zero runs the first sweep at once on a thread-pool thread.
            mDeadSessionDetectionTimer = new Timer(DetectAndDeleteDeadSessions, this, TimeSpan.Zero, mDeadSessionDetectionInterval);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a session identifier for the user
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="clientId">The client id</param>
        /// <returns>The added session</returns>
        public Session AddSession(User user, string clientId)
        {
            lock (mRequestLock)
            {
                // The deadline is now plus the keep-alive time.
                var session = new Session(user, clientId, GetAliveUntilTime());

                mSessions.Add(session.SessionId, session);

                // The event is raised while the session lock is held, but it runs on a new thread,
                // so handlers never run under mRequestLock.
                RaiseSessionAddedEvent(session);

                return session;
            }
        }

        /// <summary>
        /// Removes a session from the memory.
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="clientId">The client id</param>
        /// <exception cref="AuthenticationFailedException">Thrown if the session id is invalid</exception>
        public void RemoveSession(string sessionId, string clientId)
        {
            lock (mRequestLock)
            {
                // A wrong client gets the same message as an unknown id, so a caller cannot tell
                // whether the id exists for another client.
                if (!mSessions.TryGetValue(sessionId, out Session session) || clientId != session.ClientId)
                { 
                    throw new AuthenticationFailedException("Invalid session");
                }

                mSessions.Remove(sessionId);

                RaiseSessionRemovedEvent(session);
            }
        }

        /// <summary>
        /// Checks to see that the session is valid
        /// </summary>
        /// <param name="sessionId">The session id to validate</param>        
        /// <param name="clientId">The client id.</param>
        /// <returns>The validated session</returns>
        /// <exception cref="AuthenticationFailedException">Thrown if the session is invalid</exception>
        public Session ValidateSession(string sessionId, string clientId)
        {
            lock (mRequestLock)
            {
                if (!mSessions.TryGetValue(sessionId, out Session session) || clientId != session.ClientId)
                {                
                    throw new AuthenticationFailedException("Invalid session");
                }

                // Each successful validation slides the deadline, so a session expires only after
                // one keep-alive period without validation.
                session.AliveUntilTime = GetAliveUntilTime();

                return session;
            }
        }

        /// <summary>
        /// Checks If A Session Is Alive
        /// </summary>
        /// <param name="sessionId">The session id</param>
        public bool IsSessionAlive(string sessionId)
        {
            lock (mRequestLock)
            {
                // This can still report true for a session past its deadline until the next sweep
                // removes it.
                return mSessions.ContainsKey(sessionId);
            }
        }

        /// <summary>
        /// Subscribes the specified session event handler.
        /// </summary>
        /// <param name="sessionEventHandler">The session event handler to subscribe.</param>
        public void SubscribeForSessionEvents(ISessionEvents sessionEventHandler)
        {
            lock (mSessionEventHandlerLock)
            {
                mSessionEventHandlers.Add(sessionEventHandler);
            }
        }

        /// <summary>
        /// Unsubscribes the specified session event handler.
        /// </summary>
        /// <param name="sessionEventHandler">The session event handler to subscribe.</param>
        public void UnsubscribeForSessionEvents(ISessionEvents sessionEventHandler)
        {
            lock (mSessionEventHandlerLock)
            {
                mSessionEventHandlers.Remove(sessionEventHandler);
            }
        }

        /// <summary>
        /// Kills (deletes) dead sessions
        /// </summary>
        private void DetectAndDeleteDeadSessions(object state)
        {
            lock (mRequestLock)
            {
                // get the current time stamp
                var deadLine = GetTickCount64();

                // a container for all the dead sessions
                var deadSessions = new List<Session>();

                // Dead sessions are collected first and removed afterwards, because removing from
                // a Dictionary while enumerating it throws InvalidOperationException.
                foreach (var pair in mSessions)
                {                    
                    var session = pair.Value;

                    // check if the current time is later than the alive time
                    if (deadLine > session.AliveUntilTime)
                    {
                        deadSessions.Add(session);
                    }
                }

                // delete all the dead sessions
                foreach (var session in deadSessions)
                {
                    mSessions.Remove(session.SessionId);
                }

                // notify the handlers
                foreach (var session in deadSessions)
                {
                    // Handlers are notified only after the sessions are gone from the dictionary.
                    RaiseSessionRemovedEvent(session);
                }
            }
        }

        /// <summary>
        /// Raises the session added event.
        /// </summary>
        /// <param name="session">The session.</param>
        private void RaiseSessionAddedEvent(Session session)
        {
            // Each event runs on its own thread, so the added and removed events for one session
            // may reach handlers in either order.
            var thread = new Thread(() => {
                // The handler lock keeps subscribe and unsubscribe from changing the set during
                // this enumeration.
                lock (mSessionEventHandlerLock)
                {
                    foreach (var handler in mSessionEventHandlers)
                    {
                        handler.SessionAdded(session.User.UserId, session.ClientId, session.SessionId);
                    }
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Raises the session removed event.
        /// </summary>
        /// <param name="session">The session.</param>
        private void RaiseSessionRemovedEvent(Session session)
        {
            var thread = new Thread(() => {
                lock (mSessionEventHandlerLock)
                {
                    foreach (var handler in mSessionEventHandlers)
                    {
                        handler.SessionRemoved(session.User.UserId, session.ClientId, session.SessionId);
                    }
                }
            });

            thread.Start();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets a time until which the keep alive will be active
        /// </summary>
        /// <returns>Calculate faliure time</returns>
        private ulong GetAliveUntilTime() => GetTickCount64() + mSessionKeepAliveTime;

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Finalizes an instance of the <see cref="SessionManager"/> class.
        /// </summary>
        ~SessionManager()
        {
            // The finalizer passes false, so no managed objects are touched from the finalizer
            // thread.
            Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mDeadSessionDetectionTimer != null)
                {
                    // The timer is stopped before it is released so that no further ticks are
                    // scheduled.
                    mDeadSessionDetectionTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    mDeadSessionDetectionTimer.Dispose();
                }

                mDeadSessionDetectionTimer = null;

                // The dictionary is cleared under the request lock. Sessions dropped here raise no
                // SessionRemoved event.
                lock (mRequestLock)
                {
                    if (mSessions != null)
                    {
                        mSessions.Clear();
                    }

                    mSessions = null;
                }
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
