using System;
using Microsoft.Extensions.DependencyInjection;

namespace MobApp.Services
{
    /// <summary>
    /// Raises and tracks no-internet notifications.
    /// </summary>
    public static class NetworkEvents
    {
        /// <summary>
        /// These flags are volatile because the network and API callbacks may set them on different
        /// threads.
        /// </summary>
        private static volatile bool _noInternetPopupShown;
        private static volatile bool _connectivityOnline;
        private static volatile bool _apiReachableSinceOutage;

        public static event Action<DateTime>? NoInternet;

        /// <summary>
        /// دیالوگ قطع اینترنت فقط یک‌بار تا زمان اتصال مجدد به اینترنت نشان داده می‌شود.
        /// </summary>
        public static bool CanShowNoInternetPopup => !_noInternetPopupShown;

        /// <returns>false اگر دیالوگ قبلاً در این قطعی نشان داده شده</returns>
        public static bool TryMarkNoInternetPopupShown()
        {
            if (_noInternetPopupShown)
            {
                return false;
            }

            _noInternetPopupShown = true;
            _connectivityOnline = false;
            _apiReachableSinceOutage = false;
            return true;
        }

        public static void NotifyConnectivityRestored()
        {
            _connectivityOnline = true;
            TryCompleteOutageRecovery();
        }

        public static void NotifyConnectivityLost()
        {
            _connectivityOnline = false;
        }

        public static void NotifyApiSuccess()
        {
            App.Services?.GetService<ConnectivityStateService>()?.SetOfflineSession(false);

            // With no popup shown there is no outage to settle.
            if (!_noInternetPopupShown)
            {
                return;
            }

            _apiReachableSinceOutage = true;

            if (_connectivityOnline)
            {
                TryCompleteOutageRecovery();
                return;
            }

            // درخواست ناشی از refresh قبل از اتصال — بازنشانی برای قطعی بعدی
            ResetOutageState();
        }

        private static void TryCompleteOutageRecovery()
        {
            if (!_noInternetPopupShown)
            {
                return;
            }

            // Both signals must have come after the popup was shown before the outage ends.
            if (_connectivityOnline && _apiReachableSinceOutage)
            {
                ResetOutageState();
            }
        }

        private static void ResetOutageState()
        {
            _noInternetPopupShown = false;
            _connectivityOnline = false;
            _apiReachableSinceOutage = false;
        }

        /// <summary>قفل دیالوگ اگر فراخوان آن را نشان نداد (مثلاً حالت آفلاین ممتد)</summary>
        public static void AbandonNoInternetPopupAttempt()
        {
            // قطع ممتد / عدم اتصال: بازنشانی برای اتصال مجدد و نمایش دیالوگ بعدی
            ResetOutageState();
        }

        public static void RaiseNoInternet()
        {
            // While suppressed, the app neither enters offline state nor raises the event.
            if (AppStartupState.SuppressGlobalNoInternetPopup)
            {
                return;
            }

            // شبکه هم‌زمان با اجرای اکتیویتی بالا می‌آید؛ خطاهای اولیه را نادیده بگیر
            if (AppStartupState.IsWithinNetworkGracePeriod
                && ConnectivityStateService.HasActiveNetworkInterface())
            {
                return;
            }

            // خطاهای شبکه بدون اینکه connectivity API همیشه زودتر اعلام کند
            App.Services?.GetService<ConnectivityStateService>()?.EnterOfflineFromTransportFailure();

            if (_noInternetPopupShown)
            {
                return;
            }

            // Handlers get the UTC time of the failure.
            NoInternet?.Invoke(DateTime.UtcNow);
        }
    }
}
