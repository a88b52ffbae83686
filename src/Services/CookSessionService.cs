/*
 * Keeps at most one cook session per client session id in memory, each tied to a single screen
 * code, and matches both case-insensitively. SetSession replaces the client's earlier session even
 * when it was for another screen. Lookups, authorization checks and screen-scoped removal match
 * only when the stored screen code equals the requested one. ClearClientSession drops the client's
 * session whatever its screen.
 */
using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// A client session scoped to one kitchen screen.
    /// <c>Credentials</c> is a strong reference to an ICredentials object.
    /// </summary>
    public sealed class CookSession
    {
        public string ScreenCode { get; set; }
        public string CookName { get; set; }

        /// <summary>
        /// A strong reference to an ICredentials object.
        /// </summary>
        public ICredentials Credentials { get; set; }
    }

    public sealed class CookSessionService
    {
        public const string ClientSessionCookieName = "WebKdsCookSessionId";

        /// <summary>
        /// Keys ignore case, so "ABC" and "abc" name the same client.
        /// </summary>
        private readonly ConcurrentDictionary<string, CookSession> _sessions
            = new ConcurrentDictionary<string, CookSession>(StringComparer.OrdinalIgnoreCase);

        public CookSession GetSession(string clientSessionId, string screenCode)
        {
            // Empty or null ids give null instead of throwing, so IsAuthorized is false for them.
            if (string.IsNullOrEmpty(clientSessionId) || string.IsNullOrEmpty(screenCode))
            {
                return null;
            }

            if (!_sessions.TryGetValue(clientSessionId, out var session))
            {
                return null;
            }

            // A session held for a different screen is treated as no session at all.
            return string.Equals(session.ScreenCode, screenCode, StringComparison.OrdinalIgnoreCase)
                ? session
                : null;
        }

        public void SetSession(string clientSessionId, string screenCode, string cookName, ICredentials credentials)
        {
            if (string.IsNullOrEmpty(clientSessionId))
            {
                throw new ArgumentNullException(nameof(clientSessionId));
            }

            if (string.IsNullOrEmpty(screenCode))
            {
                throw new ArgumentNullException(nameof(screenCode));
            }

            // A cook without credentials is still stored and only logged as a warning. A null cook
            // name is not warned about.
            if (cookName != null && credentials == null)
            {
                PluginContext.Log.Warn($"[CookSession] Cook '{cookName}' authenticated but ICredentials is null " +
                    "(API version may not support credential propagation) - kitchen operations will run without user audit trail.");
            }

            // Overwrites any existing entry, so signing in on screen B ends this client's session
            // on screen A.
            _sessions[clientSessionId] = new CookSession
            {
                ScreenCode = screenCode,
                CookName = cookName,
                Credentials = credentials
            };

            PluginContext.Log.Info($"[CookSession] Cook '{cookName}' authorized on client '{clientSessionId}' for screen '{screenCode}'.");
        }

        /// <summary>
        /// Removes the cook session of a client for the given screen.
        /// </summary>
        public void RemoveSession(string clientSessionId, string screenCode)
        {
            if (string.IsNullOrEmpty(clientSessionId) || string.IsNullOrEmpty(screenCode))
            {
                return;
            }

            // The screen is checked first, so a logout sent for another screen leaves the client's
            // current session in place.
            var session = GetSession(clientSessionId, screenCode);
            if (session == null)
            {
                return;
            }

            // session is replaced by the entry that was actually removed, and that entry's cook is
            // the one logged.
            if (_sessions.TryRemove(clientSessionId, out session))
            {
                PluginContext.Log.Info($"[CookSession] Cook '{session.CookName}' logged out from client '{clientSessionId}' and screen '{screenCode}'.");
            }
        }

        public void ClearClientSession(string clientSessionId)
        {
            if (string.IsNullOrEmpty(clientSessionId))
            {
                return;
            }

            // No screen check here; the client's session is removed whichever screen it belongs
            // to.
            if (_sessions.TryRemove(clientSessionId, out var session))
            {
                PluginContext.Log.Info($"[CookSession] Session cleared for client '{clientSessionId}'. Last cook was '{session.CookName}' on screen '{session.ScreenCode}'.");
            }
        }

        public bool IsAuthorized(string clientSessionId, string screenCode)
        {
            // Authorization only needs a session for this exact screen; the cook name and
            // credentials are not checked.
            return GetSession(clientSessionId, screenCode) != null;
        }
    }
}
