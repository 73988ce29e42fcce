/*
 * Holds the signed-in session as one shared, bindable object: tokens, profile fields and flags
 * derived from them, with PropertyChanged raised whenever a field changes. InitAsync restores a
 * stored session at startup and LoginAsync takes tokens from a fresh sign-in. Both go through
 * Apply, persist through TokenStorage and arm a one-shot timer that later calls
 * TryRefreshTokenAsync. Refresh and logout take the static RefreshLock, so the stored refresh
 * token is read and replaced by one caller at a time. LogoutAsync stops the timer, wipes memory
 * and storage, then tells the server on a best-effort basis.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services
{
    /// <summary>
    /// Singleton accessed via <see cref="Instance"/>; raises <see cref="PropertyChanged"/>
    /// for any auth-relevant change so bound UI redraws.
    ///
    /// Refresh scheduling: when logged in, schedules a refresh ~75% through the
    /// access token's TTL. On refresh failure, retries every 30s up to 3 times.
    /// </summary>
    public sealed class AuthState : INotifyPropertyChanged
    {
        /// <summary>
        /// Created eagerly, and the constructor is private, so every caller shares this one session
        /// object.
        /// </summary>
        public static readonly AuthState Instance = new();

        // Глобальная сериализация исключает гонку между
        // таймер-тиком и TryRefreshTokenAsync при ротации refresh-токена.
        internal static readonly SemaphoreSlim RefreshLock = new(1, 1);

        // ── проактивная ротация refresh-токена ─────────────────
        private System.Threading.Timer? _refreshTimer;
        private int _refreshRetries;
        /// <summary>
        /// Counts consecutive failed timer ticks. After each failure the counter is compared with
        /// this limit: 1 and 2 set a 30-second retry, and 3 stops retrying until something calls
        /// ScheduleRefresh again.
        /// </summary>
        private const int MaxRefreshRetries = 3;
        /// <summary>
        /// Used when the server reports a non-positive expiry or when no tokens are left after a
        /// successful tick.
        /// </summary>
        private const int DefaultTtlSec = 900;

        private AuthState() { }

        // ── отслеживаемые свойства ──────────────────────────────────────
        private bool _isAuthenticated;
        public bool IsAuthenticated
        {
            get => _isAuthenticated;
            private set => Set(ref _isAuthenticated, value);
        }

        private string? _email;
        public string? Email
        {
            get => _email;
            private set => Set(ref _email, value);
        }

        private string? _displayName;
        public string? DisplayName
        {
            get => _displayName;
            private set => Set(ref _displayName, value);
        }

        /// <summary>
        /// Что показывать в шапке: <see cref="DisplayName"/>, а если
        /// его нет — fallback на <see cref="Username"/>.
        /// </summary>
        public string DisplayLabel =>
            string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName!;

        private string _username = "";
        public string Username
        {
            get => _username;
            private set => Set(ref _username, value);
        }

        private string _role = "";
        public string Role
        {
            get => _role;
            private set => Set(ref _role, value);
        }

        /// <summary>
        /// The comparison ignores case, so "Admin" or "ADMIN" also counts.
        /// </summary>
        public bool IsAdmin => string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);

        private string? _avatarUrl;
        public string? AvatarUrl
        {
            get => _avatarUrl;
            private set => Set(ref _avatarUrl, value);
        }

        private AuthTokens? _tokens;
        public AuthTokens? Tokens
        {
            get => _tokens;
            private set => Set(ref _tokens, value);
        }

        // Сырой Bearer-токен.
        public string AccessToken => _tokens?.AccessToken ?? "";

        private int _userId;
        public int UserId
        {
            get => _userId;
            private set => Set(ref _userId, value);
        }

        private bool _telegramLinked;
        public bool TelegramLinked
        {
            get => _telegramLinked;
            private set => Set(ref _telegramLinked, value);
        }

        // Реальное состояние подтверждения e-mail (AuthMe.EmailVerified).
        private bool _emailVerified;
        public bool EmailVerified
        {
            get => _emailVerified;
            private set
            {
                // Set already skips an unchanged value, but the extra notification below would
                // still fire without this return.
                if (_emailVerified == value) return;
                Set(ref _emailVerified, value);
                // Баннер должен реагировать и на ремайнд, и на подтверждение.
                OnPropertyChanged(nameof(RequiresEmailVerification));
            }
        }

        /// <summary>
        /// Синтетический placeholder-email, который не является почтой пользователя:
        /// пустой, без '@', *@telegram.local, widget_* или user_tg_*.
        /// </summary>
        public static bool IsSyntheticEmail(string? s)
        {
            // Null, empty or whitespace counts as synthetic, so a missing email never triggers the
            // verification reminder.
            if (string.IsNullOrWhiteSpace(s)) return true;
            if (!s.Contains('@')) return true;
            if (s.EndsWith("@telegram.local", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.StartsWith("widget_", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.StartsWith("user_tg_", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Нужно ли показывать ремайнд: залогинен, в Email не синтетический
        /// placeholder, и почта ещё не подтверждена.
        /// </summary>
        public bool RequiresEmailVerification =>
            IsAuthenticated
            && Tokens != null
            && !IsSyntheticEmail(Email)
            && !EmailVerified;

        // ── события, на которые подписано окно ───────────────────────────
        public event Action? LoggedIn;
        /// <summary>
        /// Raised at the end of LogoutAsync, whether or not the server call succeeded.
        /// </summary>
        public event Action? LoggedOut;
        // Разовый сигнал после входа, если требуется подтвердить почту.
        public event Action? EmailVerificationRequired;

        // ── операции над состоянием ─────────────────────────────────────
        /// <summary>
        /// Восстановление сессии при старте: ротация refresh-токена + опционально
        /// сверка /me. Возвращает true, если сессия восстановлена без логина.
        /// </summary>
        public async Task<bool> InitAsync(CancellationToken ct = default)
        {
            var (tokens, me) = TokenStorage.Load();
            // No stored session, so the caller has to ask for a login.
            if (tokens == null) return false;

            AuthTokens fresh;
            try
            {
                using var svc = new AuthService();
                // The stored refresh token is rotated first, and the stored access token is never
                // reused.
                fresh = await svc.RefreshAsync(tokens.RefreshToken, ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException
                                       || ex is AuthApiException { StatusCode: >= 500 })
            {
                // таймаут, нет сети или сбой сервера — сохранённую сессию не трогаем
                return false;
            }
            catch
            {
                // refresh-токен мёртв — забываем сессию, просим новый логин
                TokenStorage.Clear();
                // Reached for any other failure, such as an AuthApiException with a status below
                // 500. Only these cases clear storage.
                return false;
            }

            // Попытка освежить профиль из /me — best-effort. При ошибке
            // возвращаем сохранённый snapshot.
            AuthMe? mergedMe;
            try
            {
                using var svc = new AuthService();
                mergedMe = await svc.GetMeAsync(fresh.AccessToken, ct);
                // Apply and Save sit inside the try, so an exception from either also falls
                // through to the stored-snapshot path below.
                Apply(fresh, mergedMe);
                TokenStorage.Save(fresh, mergedMe);
            }
            catch
            {
                // Applies the cached profile together with the new tokens, so the rotated refresh
                // token is persisted in either branch.
                Apply(fresh, me);
                TokenStorage.Save(fresh, me);
            }

            // The timer is armed only after the refresh succeeded.
            ScheduleRefresh(fresh.ExpiresIn);
            return true;
        }

        public async Task LoginAsync(AuthTokens tokens, CancellationToken ct = default)
        {
            AuthMe? me = null;
            try
            {
                using var svc = new AuthService();
                me = await svc.GetMeAsync(tokens.AccessToken, ct);
            }
            catch
            {
                // профиль опционален — вход прошёл, это и достаточно
            }
            // With me null, Username and Role come from the tokens, while UserId becomes 0, Email
            // null and both flags false.
            Apply(tokens, me);
            TokenStorage.Save(tokens, me);
            ScheduleRefresh(tokens.ExpiresIn);
            // Raised after state and storage are set, so handlers see an authenticated session.
            LoggedIn?.Invoke();
        }

        public async Task LogoutAsync()
        {
            // Runs before the lock is taken, so no new tick can start a refresh during logout.
            StopRefreshTimer();
            string? rt;
            // A refresh already in progress finishes before the token is read and cleared. A
            // refresh waiting behind this lock then finds _tokens null and returns false.
            await RefreshLock.WaitAsync();
            try
            {
                // Captured before Clear, because Clear nulls Tokens.
                rt = _tokens?.RefreshToken;
                Clear();
                TokenStorage.Clear();
            }
            finally
            {
                RefreshLock.Release();
            }
            // The server logout runs outside the lock and without a cancellation token, and any
            // failure is ignored.
            if (!string.IsNullOrWhiteSpace(rt))
            {
                try
                {
                    using var svc = new AuthService();
                    await svc.LogoutAsync(rt);
                }
                catch { /* best-effort */ }
            }
            LoggedOut?.Invoke();
        }

        /// <summary>
        /// Re-загрузка /me и пере-сохранение. Best-effort.
        /// </summary>
        public async Task RefreshMeAsync(CancellationToken ct = default)
        {
            if (_tokens == null) return;
            try
            {
                // Unlike the other calls, this service is built with the access token as well.
                using var svc = new AuthService(_tokens.AccessToken);
                var me = await svc.GetMeAsync(_tokens.AccessToken, ct);
                // Leaves Tokens and IsAuthenticated untouched and never raises
                // EmailVerificationRequired.
                ApplyMeProfile(me);
                TokenStorage.Save(_tokens, me);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Помечает сессию telegram-привязанной и пересохраняет кэш
        /// без нового HTTP-вызова.
        /// </summary>
        public void MarkTelegramLinkedPersisted()
        {
            // The flag is set in memory even without tokens. It is persisted only when a session
            // exists.
            TelegramLinked = true;
            if (_tokens is null) return;
            var meGuard = new AuthMe
            {
                UserId        = _userId,
                Username      = _username,
                Email         = _email,
                DisplayName   = _displayName,
                Role          = _role,
                AvatarUrl     = _avatarUrl,
                TelegramLinked = true,
            };
            TokenStorage.Save(_tokens, meGuard);
        }

        // ── проактивная ротация refresh-токена ──

        /// <summary>
        /// POST /auth/refresh с текущим refresh-токеном, сохранение новой пары
        /// токенов, без показа логин-окна. Сериализуется через <see cref="RefreshLock"/>.
        /// </summary>
        public async Task<bool> TryRefreshTokenAsync(CancellationToken ct = default)
        {
            // This quick check avoids waiting on the lock when there is no session.
            var tok = _tokens;
            if (tok is null || string.IsNullOrWhiteSpace(tok.RefreshToken)) return false;

            // Waits at most 15 seconds, and a timeout returns false, which the timer tick counts
            // as a failure. A cancelled ct throws here, before the try, so the exception reaches
            // the caller instead of becoming false.
            var gotLock = await RefreshLock.WaitAsync(TimeSpan.FromSeconds(15), ct);
            if (!gotLock) return false;
            try
            {
                // Повторное чтение _tokens под локом.
                var current = _tokens;
                // Re-read because LogoutAsync or another refresh may have replaced or cleared the
                // tokens while this call waited.
                if (current is null || string.IsNullOrWhiteSpace(current.RefreshToken))
                    return false;
                using var svc = new AuthService();
                // If this throws, the catch returns false and the in-memory state stays as it was.
                var fresh = await svc.RefreshAsync(current.RefreshToken, ct);
                AuthMe? me = null;
                // The profile is optional here; without it, the profile already held is kept.
                try { me = await svc.GetMeAsync(fresh.AccessToken, ct); }
                catch
                {
                    // Built from the current fields because Apply with a null profile would reset
                    // Email, UserId and the flags.
                    me = new AuthMe
                    {
                        UserId         = _userId,
                        Username       = _username,
                        Email          = _email,
                        DisplayName    = _displayName,
                        Role           = _role,
                        AvatarUrl      = _avatarUrl,
                        TelegramLinked = _telegramLinked,
                        EmailVerified  = _emailVerified,
                    };
                }
                // Apply raises EmailVerificationRequired again on every successful refresh while
                // the email is still unverified.
                Apply(fresh, me);
                TokenStorage.Save(fresh, me);
                return true;
            }
            catch
            {
                // Any failure returns false, including a failure in Save after Apply has already
                // updated memory.
                return false;
            }
            finally
            {
                // Runs on every path, including the early return under the lock.
                RefreshLock.Release();
            }
        }

        private void ScheduleRefresh(int expiresInSec)
        {
            // For example, 0 becomes 900, and 900 × 0.75 gives 675 seconds. A 60-second TTL gives
            // 45, which the floor below raises to 60.
            if (expiresInSec <= 0) expiresInSec = DefaultTtlSec;
            // 75% TTL — проактивно до истечения access-токена
            var dueMs = Math.Max(expiresInSec * 0.75, 60); // мин 60с, чтобы не спамить
            // A fresh schedule starts the retry count over.
            _refreshRetries = 0;
            _refreshTimer?.Dispose();
            // A one-shot timer, because the period is infinite. The static lambda receives this
            // through the state argument instead of capturing it.
            _refreshTimer = new System.Threading.Timer(
                static s => ((AuthState)s!).RefreshTimerTick(),
                this,
                TimeSpan.FromSeconds(dueMs),
                Timeout.InfiniteTimeSpan);
        }

        private void StopRefreshTimer()
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }

        private async Task RefreshTimerTick()
        {
            // A tick after logout does nothing and sets no new timer.
            if (!_isAuthenticated) return;
            var ok = await TryRefreshTokenAsync();
            if (ok)
            {
                _refreshRetries = 0;
                // После успешного refresh перепланируем
                ScheduleRefresh(_tokens?.ExpiresIn ?? DefaultTtlSec);
            }
            else
            {
                _refreshRetries++;
                // First failure gives 1 and second gives 2, and each schedules a retry. The third
                // gives 3, and the chain stops.
                if (_refreshRetries < MaxRefreshRetries)
                {
                    // перепланируем через 30 секунд
                    _refreshTimer?.Dispose();
                    // Replaces the old timer, so only one pending tick exists at a time.
                    _refreshTimer = new System.Threading.Timer(
                        static s => ((AuthState)s!).RefreshTimerTick(),
                        this,
                        TimeSpan.FromSeconds(30),
                        Timeout.InfiniteTimeSpan);
                }
            }
        }

        private void Apply(AuthTokens tokens, AuthMe? me)
        {
            Tokens = tokens;
            // With a profile every field is overwritten from it; without one, only Username and
            // Role fall back to the token values.
            Username = me?.Username ?? tokens.Username;
            Email = me?.Email;
            DisplayName = me?.DisplayName;
            Role = me?.Role ?? tokens.Role;
            AvatarUrl = me?.AvatarUrl;
            UserId = me?.UserId ?? 0;
            TelegramLinked = me?.TelegramLinked ?? false;
            EmailVerified = me?.EmailVerified ?? false;
            IsAuthenticated = true;
            // DisplayLabel is computed from other fields, so it is notified explicitly.
            OnPropertyChanged(nameof(DisplayLabel));
            OnPropertyChanged(nameof(RequiresEmailVerification));
            // Подтверждения почты нет → просим UI показать ремайнд.
            if (RequiresEmailVerification)
            {
                // Handler exceptions are swallowed so they cannot abort the login or refresh that
                // called Apply.
                try { EmailVerificationRequired?.Invoke(); } catch { }
            }
        }

        private void ApplyMeProfile(AuthMe me)
        {
            Username = me.Username;
            Email = me.Email;
            DisplayName = me.DisplayName;
            Role = me.Role;
            AvatarUrl = me.AvatarUrl;
            UserId = me.UserId;
            TelegramLinked = me.TelegramLinked;
            EmailVerified = me.EmailVerified;
            OnPropertyChanged(nameof(DisplayLabel));
            // Raised even when unchanged, in addition to any notification from the TelegramLinked
            // setter.
            OnPropertyChanged(nameof(TelegramLinked));
            OnPropertyChanged(nameof(RequiresEmailVerification));
        }

        private void Clear()
        {
            // Resets every field to the same empty values the fields start with. Stored tokens are
            // cleared separately by the caller.
            Tokens = null;
            Username = "";
            Email = null;
            DisplayName = null;
            Role = "";
            AvatarUrl = null;
            UserId = 0;
            TelegramLinked = false;
            EmailVerified = false;
            IsAuthenticated = false;
            OnPropertyChanged(nameof(DisplayLabel));
            OnPropertyChanged(nameof(TelegramLinked));
            OnPropertyChanged(nameof(RequiresEmailVerification));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Uses object.Equals, so no notification is raised when the new value equals the old
            // one. The name comes from the calling property through CallerMemberName.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
        private void OnPropertyChanged(string? name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
