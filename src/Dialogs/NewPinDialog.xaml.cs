using System;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using WinKee;

namespace WinKee.Dialogs
{
    public sealed partial class NewPinDialog : ContentDialog
    {
        public string Password { get; private set; }

        public NewPinDialog()
        {
            this.InitializeComponent();
        }

        private async void ContentDialog_PrimaryButtonClick(ContentDialog sender,
            ContentDialogButtonClickEventArgs args)
        {
            // Password is set only when both boxes match; on cancel or mismatch it stays null.
            if (this.pin.Text == this.pinReentry.Text)
            {
                this.Password = this.pin.Text;
            }
            else
            {
                // Cancelling keeps the dialog open so the user can retype. Cancel is set before the
                // awaited message, while the dialog still waits for the handler to return.
                args.Cancel = true;
                MessageDialog dialog = new MessageDialog("The password and password confirmation do not match.", "Password mismatch");
                await dialog.ShowAsync();
            }
        }

        private void ContentDialog_SecondaryButtonClick(ContentDialog sender,
            ContentDialogButtonClickEventArgs args)
        {
        }

        private void ContentDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            pin.Focus(FocusState.Programmatic);
        }
    }
}
