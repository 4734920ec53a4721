/*
 * Holds the fixed Hebrew messages for each failure the launcher can report, one compile-time
 * constant per case in a static class. Being const, each text is copied into any caller when it is
 * built, so changing a message means rebuilding its users. Where a message has a second sentence,
 * it follows a \n, so a label shows it on its own line beneath the headline.
 */

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal static class BootstrapMessages
    {
        internal const string Offline = "לא ניתן להתחבר לשרת ההורדות.\nבדוק את החיבור לאינטרנט ונסה שוב.";
        internal const string RegistryInvalid = "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.";
        internal const string BootstrapUpdateRequired = "נדרשת גרסה חדשה יותר של מתקין RENTANIX Photostudio.\nהורד אותה ממרכז ההורדות הרשמי.";
        internal const string ProductUnavailable = "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.";
        internal const string UnsafeDownload = "קישור ההורדה שהתקבל אינו מאושר.\nההתקנה נעצרה בבטחה.";
        internal const string DownloadFailed = "הורדת קובץ ההתקנה לא הושלמה.\nבדוק את החיבור לאינטרנט ונסה שוב.";
        internal const string IntegrityFailed = "אימות קובץ ההתקנה נכשל.\nהקובץ לא הופעל ונמחק.";
        internal const string DiskSpace = "אין מספיק מקום פנוי להורדת קובץ ההתקנה.";
        internal const string WriteFailed = "לא ניתן לשמור את קובץ ההתקנה בתיקייה הזמנית.";
        internal const string Cancelled = "הפעולה בוטלה. קובץ ההתקנה לא הופעל.";
        internal const string UacCancelled = "ההרשאה להפעלת ההתקנה בוטלה.";
        internal const string LaunchFailed = "לא ניתן להפעיל את קובץ ההתקנה המאומת.";
        internal const string InstallerFailed = "תהליך ההתקנה לא הסתיים בהצלחה.";
        internal const string AlreadyRunning = "מתקין RENTANIX Photostudio כבר פועל.";
    }
}
