/*
 * Turns an exception into a plain-text report stamped with the app package version, then opens the
 * system mail composer prefilled with that report. The user still decides whether to send it,
 * since nothing here sends the mail itself.
 */
using System;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Email;

namespace WinKee
{
    static class ErrorReporter
    {
        public static async System.Threading.Tasks.Task ReportException(System.Exception ex)
        {
            var appVersion = Package.Current.Id.Version;
            // Builds the four-part package version, for example Major 1, Minor 2, Build 3,
            // Revision 0 gives 1.2.3.0.
            var versionInfo = string.Format("{0}.{1}.{2}.{3}", appVersion.Major, appVersion.Minor, appVersion.Build, appVersion.Revision);
            // Replaces ex with its innermost cause, so a wrapping exception reports the root
            // exception's type, message and stack trace instead of the wrapper's.
            ex = ex.GetBaseException();

            var bodyText = string.Format(
                "WinKee Exception Report" +
                "\nException type: {0}" +
                "\nException message: {1}" +
                "\nException stack trace: {2}" +
                "\nAdditional details:" +
                "\nApplication version: {3}",
                ex.GetType().Name, ex.Message, ex.StackTrace, versionInfo);

            var message = new EmailMessage();
            message.Subject = "WinKee Error Report";
            message.Body = bodyText;
            message.To.Add(new EmailRecipient("bugreports@app.example"));

            // Only opens the compose window and awaits its display; sending stays a separate step
            // for the user.
            await EmailManager.ShowComposeNewEmailAsync(message);
        }
    }
}
