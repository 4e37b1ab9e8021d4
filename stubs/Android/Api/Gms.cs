// Stand-in for Play Services' Android.Gms.Auth.Api.Phone (SMS User Consent) used by the app.
using Android.App;
using Android.Content;

namespace Android.Gms.Auth.Api.Phone
{
    public static class SmsRetriever
    {
        public const string SmsRetrievedAction = "com.google.android.gms.auth.api.phone.SMS_RETRIEVED";
        public const string ExtraSmsMessage = "com.google.android.gms.auth.api.phone.EXTRA_SMS_MESSAGE";
        public const string SendPermission = "com.google.android.gms.auth.api.phone.permission.SEND";

        public static SmsRetrieverClient GetClient(Context context) => new();
    }

    public sealed class SmsRetrieverClient : Java.Lang.Object
    {
        internal SmsRetrieverClient() { }

        // Listens for the next incoming SMS (from the given sender, or any when null); see DeviceState.ReceiveSms.
        public void StartSmsUserConsent(string? senderPhoneNumber)
        {
            DeviceState.SmsConsentSender = senderPhoneNumber;
            DeviceState.SmsConsentListening = true;
        }
    }
}
