using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Потокобезопасная модель в памяти для хранения сессий авторизованных поваров.
    /// Сессия привязана к идентификатору клиентской сессии браузера.
    /// </summary>
    public sealed class CookSessionService
    {
        /// <summary>
        /// Имя cookie с уникальным идентификатором клиентской сессии браузера.
        /// </summary>
        public const string ClientSessionCookieName = "WebKdsCookSessionId";

        /// <summary>
        /// There is one session per browser client, keyed ignoring case. Logging in on another
        /// screen from the same client replaces the earlier session.
        /// </summary>
        private readonly ConcurrentDictionary<string, CookSession> _sessions =
            new ConcurrentDictionary<string, CookSession>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Пытается получить сессию повара по идентификатору сессии клиента и коду кухонного экрана.
        /// </summary>
        /// <param name="clientSessionId">Уникальный идентификатор сессии клиента (cookie).</param>
        /// <param name="screenCode">Код кухонного экрана.</param>
        /// <returns>Сессия повара или null, если сессия не найдена.</returns>
        public CookSession GetSession(string clientSessionId, string screenCode)
        {
            if (string.IsNullOrEmpty(clientSessionId) || string.IsNullOrEmpty(screenCode))
                return null;

            if (!_sessions.TryGetValue(clientSessionId, out var session))
                return null;

            // A session bound to another screen counts as absent, so a client is authorized on one
            // screen only. Codes compare ignoring case: "Hot" matches "HOT".
            if (!string.Equals(session.ScreenCode, screenCode, StringComparison.OrdinalIgnoreCase))
                return null;

            return session;
        }

        /// <summary>
        /// Устанавливает или обновляет авторизованного повара для клиентской сессии.
        /// </summary>
        /// <param name="clientSessionId">Уникальный идентификатор сессии клиента (cookie).</param>
        /// <param name="screenCode">Код кухонного экрана.</param>
        /// <param name="cookName">Имя авторизованного повара.</param>
        public void SetSession(string clientSessionId, string screenCode, string cookName)
        {
            // Empty ids are rejected here, while GetSession just returns null for them.
            if (string.IsNullOrEmpty(clientSessionId))
                throw new ArgumentNullException(nameof(clientSessionId));
            if (string.IsNullOrEmpty(screenCode))
                throw new ArgumentNullException(nameof(screenCode));

            // This overwrites any earlier session for this client, including one bound to another
            // screen.
            _sessions[clientSessionId] = new CookSession
            {
                ScreenCode = screenCode,
                CookName = cookName
            };

            PluginContext.Log.Info($"[CookSession] Cook '{cookName}' authorized on client '{clientSessionId}' for screen '{screenCode}'.");
        }

        /// <summary>
        /// Удаляет сессию повара для клиентской сессии.
        /// Проверяет, что сессия относится к указанному кухонному экрану.
        /// </summary>
        /// <param name="clientSessionId">Уникальный идентификатор сессии клиента (cookie).</param>
        /// <param name="screenCode">Код кухонного экрана для проверки.</param>
        public void RemoveSession(string clientSessionId, string screenCode)
        {
            if (string.IsNullOrEmpty(clientSessionId) || string.IsNullOrEmpty(screenCode))
                return;

            // This is checked first so a logout from one screen cannot remove the client's session
            // for a different screen.
            var session = GetSession(clientSessionId, screenCode);
            if (session == null)
                return;

            // The out variable is reused so the log names the session actually removed.
            if (_sessions.TryRemove(clientSessionId, out session))
            {
                PluginContext.Log.Info($"[CookSession] Cook '{session.CookName}' logged out from client '{clientSessionId}' and screen '{screenCode}'.");
            }
        }

        /// <summary>
        /// Проверяет, является ли текущая клиентская сессия авторизованной для данного экрана.
        /// </summary>
        /// <param name="clientSessionId">Уникальный идентификатор сессии клиента (cookie).</param>
        /// <param name="screenCode">Код кухонного экрана.</param>
        /// <returns>True, если сессия авторизована.</returns>
        public bool IsAuthorized(string clientSessionId, string screenCode)
        {
            return GetSession(clientSessionId, screenCode) != null;
        }
    }

    /// <summary>
    /// Модель сессии повара.
    /// </summary>
    public sealed class CookSession
    {
        /// <summary>
        /// Код кухонного экрана, к которому привязана сессия.
        /// </summary>
        public string ScreenCode { get; set; }

        /// <summary>
        /// Имя авторизованного повара.
        /// </summary>
        public string CookName { get; set; }
    }
}
