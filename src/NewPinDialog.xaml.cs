/*
 * Collects a new password twice and exposes it through Password only when both entries match. On a
 * mismatch the dialog stays open and a message box explains why. The caller reads Password after
 * ShowAsync returns.
 */
using System;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WinKee
{
    public sealed partial class NewPinDialog : ContentDialog
    {
        public NewPinDialog()
        {
            InitializeComponent();
        }

        private async void ContentDialog_PrimaryButtonClick(Windows.UI.Xaml.Controls.ContentDialog sender, Windows.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args)
        {
            if (pin.Text == pinReentry.Text)
            {
                Password = pin.Text;
            }
            else
            {
                // Cancelling keeps the dialog open so the user can retype. Password keeps its
                // earlier value, which is null if no match has been accepted yet.
                args.Cancel = true;
                await new MessageDialog("The password and password confirmation do not match.", "Password mismatch").ShowAsync();
            }
        }

        public string Password { get; private set; }

        private void ContentDialog_SecondaryButtonClick(Windows.UI.Xaml.Controls.ContentDialog sender, Windows.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args)
        {

        }

        private void ContentDialog_Opened(Windows.UI.Xaml.Controls.ContentDialog sender, Windows.UI.Xaml.Controls.ContentDialogOpenedEventArgs args)
        {
            pin.Focus(FocusState.Programmatic);
        }
    }
}
