/*
 * A process-wide, concurrency-safe store of session data keyed by string. An entry counts only
 * until its ExpiresAt, and an expired entry is removed the first time a lookup finds it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GalroBex.Services.StickRequest
{
    public static class SessionCache
    {
        private static readonly ConcurrentDictionary<string, SessionData> _sessions = new();

        public static bool TryGetSession(string key, out SessionData session)
        {
            if (_sessions.TryGetValue(key, out session))
            {
                if (session.ExpiresAt > DateTime.UtcNow)
                    return true;

                _sessions.TryRemove(key, out _);
            }
            session = null;
            return false;
        }

        public static void SetSession(string key, SessionData session)
        {
            // Replaces any existing entry for the key. ExpiresAt is compared with DateTime.UtcNow,
            // so a local-time value shifts the expiry by the UTC offset.
            _sessions[key] = session;
        }
    }
}
