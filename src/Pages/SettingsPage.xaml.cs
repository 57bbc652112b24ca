/*
 * Shows and saves the app's settings for the PIN requirement, username display, entry colours and
 * the most-recently-used file list. The constructor loads each flag from local settings into a
 * cached field and into its toggle switch. Each Toggled handler compares the switch with its
 * cached field and returns when they match; otherwise it writes local settings and updates the
 * field. Turning the PIN on asks for a new PIN, and turning it off asks for confirmation. If the
 * change is not made, the switch is set back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;
using WinKee.Common;
using WinKee.Dialogs;

namespace WinKee.Pages
{
    public sealed partial class SettingsPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Each field holds the last value read from or written to local settings. The toggle
        /// handlers compare these fields with their switches to tell a real change from a reset
        /// made in code.
        /// </summary>
        private bool requiresPinCode;
        private bool displayUsernameInList;
        private bool useColorsInList;
        private bool useMru;

        public SettingsPage()
        {
            this.InitializeComponent();
            this.NavigationHelper = new NavigationHelper(this);

            var settings = ApplicationData.Current.LocalSettings;

            // Each field is set before its switch's IsOn. That way, if setting IsOn raises
            // Toggled, the handler sees equal values, returns, and nothing is written back.
            var requiresPin = settings.ReadSetting(Definitions.PinSettingKey, false);
            this.RequiresPinCode = requiresPin;
            this.RequiresPinToggleSwitch.IsOn = requiresPin;

            this.displayUsernameInList = settings.ReadSetting(Definitions.DisplayUsernamesInListSettingKey, false);
            this.DisplayUsernameInListToggleSwitch.IsOn = this.displayUsernameInList;

            this.useColorsInList = settings.ReadSetting(Definitions.UseEntryColorsSettingKey, false);
            this.UseColorsInListToggleSwitch.IsOn = this.useColorsInList;

            this.useMru = settings.ReadSetting(Definitions.UseMRUSettingKey, false);
            this.UseMRUToggleSwitch.IsOn = this.useMru;

            // Clears the app's most-recently-used list whenever the command runs, whatever the
            // stored MRU setting is.
            this.ClearMRUCommand = new RelayCommand(this.ClearMRUAction);
        }

        private void ClearMRUAction()
        {
            StorageApplicationPermissions.MostRecentlyUsedList.Clear();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public NavigationHelper NavigationHelper { get; private set; }

        public bool RequiresPinCode
        {
            get { return this.requiresPinCode; }
            private set
            {
                this.requiresPinCode = value;
                this.OnPropertyChanged();
            }
        }

        public ICommand ClearMRUCommand { get; private set; }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.NavigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.NavigationHelper.OnNavigatedFrom(e);
        }

        /// <summary>
        /// CallerMemberName supplies the caller's name, so the RequiresPinCode setter raises
        /// "RequiresPinCode". The handler is copied to a local before the null check.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private async void RequiresPinToggled(object sender, RoutedEventArgs e)
        {
            // This guard also stops re-entry when code sets IsOn back. For example, the PIN is
            // off, the user turns it on and then cancels the dialog. IsOn is set back to false,
            // the handler fires again, both values are false, and it returns.
            if (this.RequiresPinCode == this.RequiresPinToggleSwitch.IsOn)
                return;

            if (this.RequiresPinToggleSwitch.IsOn)
            {
                var pinDialog = new NewPinDialog();
                // A dialog closed with the primary button but with an empty password is treated
                // the same as a cancel.
                if (await pinDialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrEmpty(pinDialog.Password))
                {
                    var settings = ApplicationData.Current.LocalSettings;
                    settings.Values[Definitions.PinSettingKey] = true;
                    // Stores the value returned by ProtectAppPassword rather than the entered text
                    // itself.
                    settings.Values[Definitions.PinContentKey] = PasswordSecurity.ProtectAppPassword(pinDialog.Password);

                    this.RequiresPinCode = true;
                }
                else
                    this.RequiresPinToggleSwitch.IsOn = false;
            }
            else
            {
                var removeConfirmDialog = new MessageDialog("Are you sure you want to remove the application password?", "WinKee - remove app password");
                // The stored PIN is removed only in the "yes" callback; until then RequiresPinCode
                // stays true, so the setting is unchanged if the dialog is dismissed without a
                // choice, and the switch is then set back to match it.
                removeConfirmDialog.Commands.Add(new UICommand("yes", (command) =>
                {
                    var settings = ApplicationData.Current.LocalSettings;
                    settings.Values[Definitions.PinSettingKey] = false;
                    settings.Values.Remove(Definitions.PinContentKey);

                    this.RequiresPinCode = false;
                }));
                // When "no" is chosen, RequiresPinCode is still true, so the Toggled event raised
                // here stops at the guard.
                removeConfirmDialog.Commands.Add(new UICommand("no", (command) => this.RequiresPinToggleSwitch.IsOn = true));
                await removeConfirmDialog.ShowAsync();
                this.RequiresPinToggleSwitch.IsOn = this.RequiresPinCode;
            }
        }

        private void DisplayUsernameInListToggleSwitch_OnToggled(object sender, RoutedEventArgs e)
        {
            if (this.DisplayUsernameInListToggleSwitch.IsOn == this.displayUsernameInList)
                return;

            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[Definitions.DisplayUsernamesInListSettingKey] = this.DisplayUsernameInListToggleSwitch.IsOn;
            this.displayUsernameInList = this.DisplayUsernameInListToggleSwitch.IsOn;
        }

        private void UseColorsInListToggleSwitch_OnToggled(object sender, RoutedEventArgs e)
        {
            if (this.UseColorsInListToggleSwitch.IsOn == this.useColorsInList)
                return;

            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[Definitions.UseEntryColorsSettingKey] = this.UseColorsInListToggleSwitch.IsOn;
            this.useColorsInList = this.UseColorsInListToggleSwitch.IsOn;
        }

        private void UseMRUToggleSwitch_OnToggled(object sender, RoutedEventArgs e)
        {
            if (this.UseMRUToggleSwitch.IsOn == this.useMru)
                return;

            // When MRU use is turned off, the existing list is cleared before the setting is
            // saved. Turning it back on does not bring the cleared entries back.
            if (!this.UseMRUToggleSwitch.IsOn)
                StorageApplicationPermissions.MostRecentlyUsedList.Clear();

            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[Definitions.UseMRUSettingKey] = this.UseMRUToggleSwitch.IsOn;
            this.useMru = this.UseMRUToggleSwitch.IsOn;

        }
    }
}
