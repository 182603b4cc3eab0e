/*
 * Decides one login attempt by running, in order, an empty-input check, the per-IP-and-user
 * throttle, the credential check against the host accounts, the web permission test and a
 * default-password refusal. Only after all of these pass does it create a session. Each refusal
 * returns a LoginResult with an error code, and a retry delay only when the key is locked. The IP
 * and user name pass through ForLog before they are logged.
 */
using System;
using System.Text;
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    /// <summary>The outcome of one login attempt.</summary>
    public sealed class LoginResult
    {
        public LoginError Error { get; set; }

        public PlaybackSession Session { get; set; }

        /// <summary>
        /// Seconds until a locked key may try again; zero for every other outcome.
        /// </summary>
        public int RetryAfterSec { get; set; }
    }

    /// <summary>Signs a user in: throttle, then the credential check, then the permission check.</summary>
    public sealed class LoginService
    {
        private readonly IPlaybackAccounts _accounts;
        private readonly SessionStore _sessions;
        private readonly LoginThrottle _throttle;
        private readonly IPlaybackLog _log;
        private const int MaxLoggedLength = 64;

        public LoginService(IPlaybackAccounts accounts, SessionStore sessions, LoginThrottle throttle, IPlaybackLog log)
        {
            _accounts = accounts;
            _sessions = sessions;
            _throttle = throttle;
            _log = log;
        }

        public LoginResult Login(string username, string password, string clientIp)
        {
            return Login(username, password, clientIp, null);
        }

        /// <summary>
        /// The previous token, when there is one, is dropped once the new login is
        /// accepted, so a relogin in the same tab does not leave the old session alive.
        /// </summary>
        public LoginResult Login(string username, string password, string clientIp, string previousToken)
        {
            // Empty input is rejected before the throttle, so it is not charged as an attempt.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return Fail(LoginError.Invalid, 0);
            }

            string key = clientIp + "|" + username.ToLowerInvariant();
            string safeIp = ForLog(clientIp);
            string safeName = ForLog(username);
            int retry;
            // TryBegin charges this attempt before the password is checked, so a failed check
            // below needs no separate failure call.
            if (!_throttle.TryBegin(key, out retry))
            {
                _log.Info("web playback login refused (locked): ip=" + safeIp + " user=" + safeName);
                return Fail(LoginError.Locked, retry);
            }

            PlaybackAccount account = _accounts.Authenticate(username, password);
            if (account == null)
            {
                _log.Info("web playback login failed: ip=" + safeIp + " user=" + safeName);
                return Fail(LoginError.Invalid, 0);
            }
            // A correct password clears the count here, before the permission and default-password
            // checks, so those refusals do not lead to a lock.
            _throttle.RegisterSuccess(key);

            if (!PlaybackPermission.IsAllowed(account))
            {
                _log.Info("web playback login refused (no permission): ip=" + safeIp + " user=" + safeName);
                return Fail(LoginError.NoPermission, 0);
            }
            if (account.UsesDefaultPassword)
            {
                _log.Info("web playback login refused (default password): ip=" + safeIp + " user=" + safeName);
                return Fail(LoginError.DefaultPassword, 0);
            }

            var result = new LoginResult { Error = LoginError.None };
            // The old token is dropped only once every check has passed; Remove ignores a null or
            // empty token.
            _sessions.Remove(previousToken);
            result.Session = _sessions.Create(account);
            _log.Info("web playback login ok: ip=" + safeIp + " user=" + safeName);
            return result;
        }

        private static string ForLog(string value)
        {
            if (value == null)
            {
                return "";
            }
            int length = Math.Min(value.Length, MaxLoggedLength);
            var sb = new StringBuilder(length + 3);
            for (int i = 0; i < length; i++)
            {
                char ch = value[i];
                // Control characters and the Unicode line and paragraph separators become '_', so
                // a name of bob, a newline and x logs as bob_x and cannot start a new log line;
                // names over 64 characters are cut and end in "...".
                sb.Append(char.IsControl(ch) || ch == '\u2028' || ch == '\u2029' ? '_' : ch);
            }
            if (value.Length > length)
            {
                sb.Append("...");
            }
            return sb.ToString();
        }

        private static LoginResult Fail(LoginError error, int retryAfterSec)
        {
            return new LoginResult { Error = error, RetryAfterSec = retryAfterSec };
        }
    }
}
