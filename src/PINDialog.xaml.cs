/*
 * Asks for the app password and checks it against the hash stored in local settings. A correct
 * entry lets the dialog close. Each wrong entry keeps it open and counts down from three, and the
 * third failure exits the application. An empty entry keeps the dialog open without counting as an
 * attempt.
 */
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WinKee
{
    public sealed partial class PINDialog : ContentDialog
    {
        public PINDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Counts failed checks for this dialog instance. It is reset to zero only just before the
        /// app exits.
        /// </summary>
        private int incorrectAttempts = 0;

        private void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Rejects an empty entry before any settings are read, so it costs no attempt.
            if (string.IsNullOrEmpty(this.password.Password)) { args.Cancel = true; return; }

            string storedPinHash = (string)Windows.Storage.ApplicationData.Current.LocalSettings.Values[Definitions.PinContentKey];
            bool accessGranted = PasswordSecurity.VerifyAppPassword(this.password.Password, storedPinHash);
            if (accessGranted) { return; }

            args.Cancel = true;
            
            this.incorrectAttempts++;
            // Shows the attempts left. After one failure this is 3 - 1 = 2; after the third it is
            // 0, just before exit.
            RemainingAttemptsTextBlock.Text = (3-this.incorrectAttempts).ToString();
            if (this.incorrectAttempts >= 3)
            {
                this.incorrectAttempts = 0;
                Windows.UI.Xaml.Application.Current.Exit();
                return;
            }
        }

        private void ContentDialog_SecondaryButtonClick(Windows.UI.Xaml.Controls.ContentDialog sender, Windows.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args)
        {
            
        }

        internal string Password { get { return this.password.Password; } }

        private void ContentDialog_Opened(Windows.UI.Xaml.Controls.ContentDialog sender, Windows.UI.Xaml.Controls.ContentDialogOpenedEventArgs args)
        {
            this.password.Focus(FocusState.Programmatic);
        }
         
    }
}
