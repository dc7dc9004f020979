/*
 * Shares one IdentitySession per email, compared ignoring case, and counts handles so the entry
 * lives while any handle is undisposed. Acquire creates or reuses the entry. Disposing the last
 * handle removes the entry and invalidates its session, and a later Acquire for that email starts
 * a fresh session.
 */
namespace BatteryProtocol;

/// <summary>Reference-counted session registry.  The last released handle
/// removes the session and invalidates it.</summary>
internal static class SessionRegistry
{
    private sealed class SessionEntry
    {
        public int refCount;
        public readonly IdentitySession Session2 = new();
    }

    private static readonly System.Collections.Generic.Dictionary<string, SessionEntry> sessions = new(
        System.StringComparer.OrdinalIgnoreCase);

    public static SessionHandle Acquire(string email)
    {
        lock (sessions)
        {
            // A null email makes the Dictionary lookup throw ArgumentNullException.
            if (!sessions.TryGetValue(email, out SessionEntry slot))
            {
                sessions.Add(email, slot = new SessionEntry());
            }

            slot.refCount++;
            return new SessionHandle(email, slot.Session2);
        }
    }

    internal sealed class SessionHandle : System.IDisposable
    {
        private string key;
        private int disposed;
        private readonly IdentitySession session;

        public SessionHandle(string key, IdentitySession session)
        {
            this.key = key;
            this.session = session;
        }

        public IdentitySession Session => session;

        public void Dispose()
        {
            // The Interlocked exchange lets Dispose run only once, even under concurrent calls, so
            // each handle decrements the count once.
            if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0) return;

            bool destroy = false;
            lock (sessions)
            {
                if (sessions.TryGetValue(key, out SessionEntry slot) && --slot.refCount == 0)
                {
                    sessions.Remove(key);
                    destroy = true;
                }
            }

            // Invalidation runs after the registry lock is released, so the session's gate is not
            // taken while sessions is locked.
            if (destroy) Session.Invalidate();
        }
    }
}
