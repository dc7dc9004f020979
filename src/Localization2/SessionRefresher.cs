/*
 * Runs one token refresh at a time for the shared session held by SessionManager. A cycle waits on
 * the manager's refresh gate, then takes its lock and checks that the session it started from is
 * still current. It then either adopts a refresh that another caller already applied or sends the
 * refresh request through the injected delegate. A successful response is stored through SignIn.
 * Every exit path builds a RefreshOutcome, and the Discarded flag is set only on paths where the
 * session changed underneath the cycle.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace Localization2;

/// <summary>
/// Owns the refresh protocol: mutual exclusion, generation checks, post-wait revalidation, and performer request selection.
/// </summary>
public sealed class SessionRefresher {
    private SessionManager sessionManager;
    /// <summary>
    /// Sends the refresh request for the given tokens and returns the parsed reply: a status code,
    /// HTTP status, message, user id and the new token pair.
    /// </summary>
    private Func<AuthTokens, CancellationToken, Task<AuthError>> sendRefresh;

    public SessionRefresher(SessionManager session, Func<AuthTokens, CancellationToken, Task<AuthError>> send) {
        sessionManager = session;
        sendRefresh = send;
    }

    /// <summary>
    /// Executes one refresh cycle.
    /// </summary>
    public async Task<RefreshOutcome> RefreshAsync(CancellationToken cancellationToken = default, AuthTokens requestSession = null) {
        var state = new RefreshState {
            Owner = this
        };
        // The wait sits outside the try, so a wait that is cancelled never reaches the Release in
        // the outer finally and the gate is not released without having been taken.
        await sessionManager.RefreshGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        var stopwatch = Stopwatch.StartNew();
        // The snapshot is read after the gate is acquired, so a refresh that finished during the
        // wait is already visible. A caller can pass requestSession to pin the session that
        // actually failed.
        state.Session = requestSession ?? sessionManager.Snapshot;
        state.OperationId = sessionManager.NextOperationId();
        try {
            IDisposable lockHandle = await sessionManager.AcquireLockAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try {
                if (!sessionManager.IsSnapshotCurrent(state.Session)) {
                    return InvalidatedOutcome(ref state);
                }

                if (!sessionManager.SyncLastApplied()) {
                    return SkippedOutcome(ref state);
                }

                AuthTokens current = sessionManager.Snapshot;
                if (state.Session.UserId != current.UserId) {
                    return InvalidatedOutcome(ref state);
                }

                // For example, the cycle began with access token A, and the snapshot for the same
                // user now holds B. The cycle reports success with the current revision and sends
                // no request.
                if (IsConcurrentlyRefreshed(current, ref state)) {
                    return AdoptConcurrentRefresh(current, ref state);
                }

                state.Session = current;
                // Without a refresh token there is nothing to send, so the outcome marks the
                // session invalid.
                if (string.IsNullOrWhiteSpace(state.Session.RefreshToken)) {
                    return new RefreshOutcome(Success: false, StringTable.COs(), SessionInvalid: true, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, null);
                }

                // Only a short hash of the refresh token is logged, never the token itself.
                sessionManager.LogInfo(StringTable.COT() + state.OperationId + StringTable.alk() + state.Session.Revision + StringTable.COt() + JwtTokens.ShortHash(state.Session.RefreshToken));
                // The lock stays held across the network call, so a sign-in cannot interleave with
                // the request. The snapshot is checked again after the await.
                AuthError response = await sendRefresh(state.Session, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                if (!sessionManager.IsSnapshotCurrent(state.Session)) {
                    return InvalidatedOutcome(ref state);
                }

                if (response.Code != 200) {
                    bool unauthorized = response.Code == 401;
                    // On a 401, the session is checked again before the failure is reported. A 401
                    // caused by a token that another refresh has already rotated becomes an
                    // adoption or a discard rather than an invalid session.
                    if (unauthorized) {
                        if (!sessionManager.SyncLastApplied()) {
                            return SkippedOutcome(ref state);
                        }

                        AuthTokens session = sessionManager.Snapshot;
                        if (IsConcurrentlyRefreshed(session, ref state)) {
                            return AdoptConcurrentRefresh(session, ref state);
                        }

                        if (!sessionManager.IsSnapshotCurrent(state.Session)) {
                            return InvalidatedOutcome(ref state);
                        }
                    }

                    // 97 and 6 are sizing hints for the handler: the literal length and the count
                    // of formatted values appended below.
                    DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(97, 6);
                    handler.AppendLiteral(StringTable.COU());
                    handler.AppendFormatted(state.OperationId);
                    handler.AppendLiteral(StringTable.alk());
                    handler.AppendFormatted(state.Session.Revision);
                    handler.AppendLiteral(StringTable.bJI());
                    handler.AppendFormatted(response.HttpStatus);
                    handler.AppendLiteral(StringTable.vZ());
                    handler.AppendFormatted(response.Code);
                    handler.AppendLiteral(StringTable.COu());
                    handler.AppendFormatted(unauthorized);
                    handler.AppendLiteral(StringTable.arl());
                    handler.AppendFormatted(stopwatch.ElapsedMilliseconds);
                    sessionManager.LogWarning(handler.ToStringAndClear());
                    return new RefreshOutcome(Success: false, string.IsNullOrWhiteSpace(response.Message) ? StringTable.COV() : response.Message, unauthorized, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, null);
                }

                // The reply is accepted only if all three fields are non-blank and the trimmed
                // user id equals the session's. A mismatch fails without marking the session
                // invalid.
                if (string.IsNullOrWhiteSpace(response.UserId) || string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.RefreshToken) || response.UserId.Trim() != state.Session.UserId) {
                    sessionManager.LogWarning(StringTable.COv() + state.OperationId + StringTable.alk() + state.Session.Revision);
                    return new RefreshOutcome(Success: false, StringTable.COW(), SessionInvalid: false, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, null);
                }

                // The session the cycle started from and the operation id are passed along, so
                // SignIn can decide whether the write still applies.
                PersistenceResult result = sessionManager.SignIn(response.UserId, response.AccessToken, response.RefreshToken, StringTable.bFQ(), state.Session, state.OperationId);
                if (result.Status == ErrorKind.Hard) {
                    return InvalidatedOutcome(ref state);
                }

                if (!result.Applied) {
                    return new RefreshOutcome(Success: false, StringTable.COw(), SessionInvalid: false, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, null);
                }

                sessionManager.LogInfo(StringTable.COX() + state.OperationId + StringTable.alk() + result.Revision + StringTable.bJI() + response.HttpStatus + StringTable.arl() + stopwatch.ElapsedMilliseconds + StringTable.COx() + JwtTokens.ShortHash(response.RefreshToken.Trim()) + StringTable.COY() + (result.FullyPersisted ? StringTable.COZ() : StringTable.COy()));
                // The fourth argument is the revision the cycle started from, and the last one is
                // the revision SignIn produced.
                return new RefreshOutcome(Success: true, StringTable.bjJ(), SessionInvalid: false, state.Session.Revision, result.AccessPersisted, result.RefreshPersisted, Discarded: false, result.Revision);
            }
            finally {
                if (lockHandle != null) {
                    lockHandle.Dispose();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        }
        catch (Exception ex) {
            // The log holds only the exception type and HResult, not its message.
            sessionManager.LogWarning(StringTable.COz() + state.OperationId + StringTable.alk() + state.Session.Revision + StringTable.arl() + stopwatch.ElapsedMilliseconds + StringTable.bIc() + ex.GetType().Name + StringTable.LH() + ex.HResult.ToString(StringTable.StringAt653()));
            return new RefreshOutcome(Success: false, StringTable.CoA(), SessionInvalid: false, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, null);
        }
        finally {
            sessionManager.RefreshGate.Release();
        }
    }

    private bool IsConcurrentlyRefreshed(AuthTokens current, ref RefreshState state) {
        // The condition requires the same user, a different access token, and a logged-in state. A
        // logout or a user switch never counts as a concurrent refresh.
        return current.UserId == state.Session.UserId && current.AccessToken != state.Session.AccessToken && current.IsLoggedIn;
    }

    /// <summary>
    /// Both persisted flags are false because this cycle wrote nothing, and the new revision is
    /// taken from the adopted snapshot.
    /// </summary>
    private RefreshOutcome AdoptConcurrentRefresh(AuthTokens current, ref RefreshState state) {
        sessionManager.LogInfo(StringTable.bfs() + state.OperationId + StringTable.alk() + current.Revision + StringTable.bFu() + JwtTokens.ShortHash(current.RefreshToken));
        return new RefreshOutcome(Success: true, StringTable.bfT(), SessionInvalid: false, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, current.Revision);
    }

    private RefreshOutcome SkippedOutcome(ref RefreshState state) {
        // Unlike an invalidated outcome, a skipped one is not flagged as discarded.
        return new RefreshOutcome(Success: false, StringTable.bft(), SessionInvalid: false, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: false, null);
    }

    private RefreshOutcome InvalidatedOutcome(ref RefreshState state) {
        // The log shows both the starting revision and the revision now current.
        sessionManager.LogInfo(StringTable.bfU() + state.OperationId + StringTable.bfu() + state.Session.Revision + StringTable.bfV() + sessionManager.Snapshot.Revision);
        return new RefreshOutcome(Success: false, StringTable.bfv(), SessionInvalid: false, state.Session.Revision, AccessPersisted: false, RefreshPersisted: false, Discarded: true, null);
    }

    /// <summary>
    /// The state is passed by ref, so every helper reads the same session the main method last
    /// assigned.
    /// </summary>
    private struct RefreshState {
        public AuthTokens Session;
        public SessionRefresher Owner;
        public long OperationId;
    }
}
