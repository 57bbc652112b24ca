/*
 * Settings page that turns the app password on or off. Its Toggled handler compares the switch
 * with RequiresPinCode, which mirrors the flag saved in local settings. Switching on asks for a
 * new password through NewPinDialog, then stores the flag and a protected form of the password.
 * Switching off asks for confirmation before clearing both. Where the user backs out, the code
 * sets the switch back, and RequiresPinCode raises PropertyChanged for bindings.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using WinKee.Common;

namespace WinKee
{
    public sealed partial class SettingsPage : Page, System.ComponentModel.INotifyPropertyChanged
    {
        public SettingsPage()
        {
            this.InitializeComponent();
            this.NavigationHelper = new NavigationHelper(this);

            // The flag is absent until a password has been set or removed once; in that case
            // RequiresPinCode stays false.
            object result = Windows.Storage.ApplicationData.Current.LocalSettings.Values[Definitions.PinSettingKey];
            if (result != null)
            {
                bool value = (bool)result;
                // RequiresPinCode is set before the switch, so any Toggled this raises ends at the
                // handler's equality check.
                this.RequiresPinCode = value;
                this.RequiresPinToggleSwitch.IsOn = value;
            }
        }

        public NavigationHelper NavigationHelper { get; private set; }

        private bool requiresPinCode;
        public bool RequiresPinCode 
        {
            get { return this.requiresPinCode; }
            private set { requiresPinCode = value; OnPropertyChanged("RequiresPinCode"); }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) { this.NavigationHelper.OnNavigatedTo(e); }
        protected override void OnNavigatedFrom(NavigationEventArgs e) { this.NavigationHelper.OnNavigatedFrom(e); }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private async void RequiresPinToggled(object sender, RoutedEventArgs e)
        {
            // Returns when the switch merely matches the saved state, as happens each time this
            // code sets IsOn itself. Without this check those writes would open another dialog.
            if (RequiresPinCode == RequiresPinToggleSwitch.IsOn) { return; }

            if (RequiresPinToggleSwitch.IsOn)
            {
                NewPinDialog pinDialog = new NewPinDialog();
                ContentDialogResult result = await pinDialog.ShowAsync();

                // Password is set only when both entries matched, so a dismissed dialog or two
                // empty entries leave the settings untouched.
                if (result == ContentDialogResult.Primary && !string.IsNullOrEmpty(pinDialog.Password))
                {
                    ApplicationData.Current.LocalSettings.Values[Definitions.PinSettingKey] = true;
                    // Only the protected form from PasswordSecurity is stored; PINDialog checks
                    // entries against it with VerifyAppPassword.
                    ApplicationData.Current.LocalSettings.Values[Definitions.PinContentKey] = PasswordSecurity.ProtectAppPassword(pinDialog.Password);

                    this.RequiresPinCode = true;
                }
                else
                {
                    // This raises Toggled again, and the check above ends it because
                    // RequiresPinCode is still false.
                    RequiresPinToggleSwitch.IsOn = false;
                }
            }
            else
            {
                MessageDialog confirmRemoveDialog = new MessageDialog("Are you sure you want to remove the application password?", "WinKee - remove app password");
                confirmRemoveDialog.Commands.Add(new UICommand("yes", ConfirmRemovePin));
                confirmRemoveDialog.Commands.Add(new UICommand("no", CancelRemovePin));
                // Settings change only in the two command callbacks below; after ShowAsync returns,
                // the switch is set back to match them, also when the dialog was dismissed.
                await confirmRemoveDialog.ShowAsync();
                RequiresPinToggleSwitch.IsOn = RequiresPinCode;
            }
        }

        private void ConfirmRemovePin(IUICommand command)
        {
            ApplicationData.Current.LocalSettings.Values[Definitions.PinSettingKey] = false;
            // Clears both settings that are written when the password is set.
            ApplicationData.Current.LocalSettings.Values.Remove(Definitions.PinContentKey);
            this.RequiresPinCode = false;
            OnPropertyChanged("RequiresPinToggled");
        }

        private void CancelRemovePin(IUICommand command)
        {
            // Restores the switch. RequiresPinCode is still true, so the Toggled this raises
            // returns at the equality check.
            RequiresPinToggleSwitch.IsOn = true;
        }
    }
}
