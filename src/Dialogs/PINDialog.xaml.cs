/*
 * Asks for the app PIN and checks it against the PBKDF2 hash stored in local settings under
 * Definitions.PinContentKey. The primary-button handler keeps the dialog open on empty or wrong
 * input and counts failures in a field, and the third wrong entry exits the app. Callers read the
 * typed text through Password.
 */
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using WinKee;

namespace WinKee.Dialogs
{
    public sealed partial class PINDialog : ContentDialog
    {
        private int incorrectAttempts = 0;

        public PINDialog()
        {
            this.InitializeComponent();
        }

        private void ContentDialog_PrimaryButtonClick(ContentDialog sender,
            ContentDialogButtonClickEventArgs args)
        {
            // Empty input keeps the dialog open without counting as an attempt.
            if (string.IsNullOrEmpty(password.Password))
            {
                args.Cancel = true;
                return;
            }

            // VerifyAppPassword takes the salt from before the ':' in the stored value. A match
            // returns without cancelling, so the dialog closes with the primary result.
            if (PasswordSecurity.VerifyAppPassword(password.Password, (string)ApplicationData.Current.LocalSettings.Values[Definitions.PinContentKey]))
            {
                return;
            }

            args.Cancel = true;
            this.incorrectAttempts++;
            // Shows attempts left: 2 after the first miss, 1 after the second.
            this.RemainingAttemptsTextBlock.Text = (3 - this.incorrectAttempts).ToString();

            if (this.incorrectAttempts >= 3)
            {
                // exit program if no attempts are remaining
                this.incorrectAttempts = 0;
                Application.Current.Exit();
            }
        }

        private void ContentDialog_SecondaryButtonClick(ContentDialog sender,
            ContentDialogButtonClickEventArgs args)
        {
        }

        internal string Password
        {
            get { return password.Password; }
        }

        private void ContentDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            password.Focus(FocusState.Programmatic);
        }
    }
}
