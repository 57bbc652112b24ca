/*
 * Shows one password entry that arrives as a serialized string in the navigation parameter.
 * NavigationHelper turns the page's navigation calls into LoadState, where the string is
 * deserialized into Entry, whose setter notifies bindings. With no parameter, a dialog is shown
 * and the page navigates to MainPage. The copy commands scroll the hub to its first section and
 * hand the selection to MainEntrySection, while the warning command shows a localized message.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.Resources;
using Windows.UI.Popups;
using WinKee.Common;
using WinKee.Controls;
using WinKee.Models;

namespace WinKee.Pages
{
    /// <summary>
    /// A page to display password entry details
    /// </summary>
    public sealed partial class EntryDetails : INotifyPropertyChanged
    {
        /// <summary>
        /// Created with this page in the constructor; it raises the LoadState and SaveState events
        /// that the handlers below consume.
        /// </summary>
        readonly NavigationHelper navigationHelper;

        public EntryDetails()
        {
            InitializeComponent();

            // Setup the navigation helper
            navigationHelper = new NavigationHelper(this);
            // Subscribing in the constructor, before any navigation happens, makes sure LoadState
            // runs on the first OnNavigatedTo.
            navigationHelper.LoadState += NavigationHelperLoadState;
            navigationHelper.SaveState += NavigationHelperSaveState;

            // Commands are created once here and their setters are private, so bindings keep these
            // instances.
            CopyUsernameCommand = new RelayCommand(CopyUsernameAction);
            CopyPasswordCommand = new RelayCommand(CopyPasswordAction);
            ShowWarningCommand = new RelayCommand(ShowWarningAction);
        }

        private async void ShowWarningAction()
        {
            // The parameterless ResourceLoader reads from the app's default resources.
            var defaultLoader = new ResourceLoader();
            var message = defaultLoader.GetString("TaskManagerSecurityWarning");
            var messageDialog = new MessageDialog(message);
            await messageDialog.ShowAsync();
        }

        PasswordEntry entry;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the <see cref="WinKee.Common.NavigationHelper"/> associated with this <see cref="Page"/>.
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        public PasswordEntry Entry
        {
            get { return entry; }
            // CallerMemberName passes "Entry", so bindings on Entry refresh after LoadState
            // assigns it.
            set { entry = value; OnPropertyChanged(); }
        }

        public System.Windows.Input.ICommand CopyUsernameCommand { get; private set; }

        public System.Windows.Input.ICommand CopyPasswordCommand { get; private set; }
        
        public System.Windows.Input.ICommand ShowWarningCommand
        {
            get;
            private set;
        }


        #region NavigationHelper registration

        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// 
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="WinKee.Common.NavigationHelper.LoadState"/>
        /// and <see cref="WinKee.Common.NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.

        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedTo(e);
        }

        #endregion

        private void CopyPasswordAction()
        {
            // Scrolls to the first hub section before selecting, so the chosen field is in view.
            EntryHub.ScrollToSection(EntryHub.Sections[0]);

            // Instance may be null if that section has not been created yet; in that case the
            // command only scrolls.
            if (MainEntrySection.Instance != null)
                MainEntrySection.Instance.SelectPassword();
        }

        private void CopyUsernameAction()
        {
            EntryHub.ScrollToSection(EntryHub.Sections[0]);

            if (MainEntrySection.Instance != null)
                MainEntrySection.Instance.SelectUsername();
        }

        private async void NavigationHelperLoadState(object sender, LoadStateEventArgs e)
        {
            // Any parameter that is not a string becomes null through "as" and takes the empty
            // path below.
            string entryData = e.NavigationParameter as string;

            if (string.IsNullOrEmpty(entryData))
            {
                MessageDialog dialog = new MessageDialog("No entry provided to display. Going back.");
                await dialog.ShowAsync();

                // Leaves the page by going to MainPage, and the return skips deserialization, so
                // Entry stays unset.
                Frame.Navigate(typeof(MainPage));
                return;
            }

            this.Entry = Serialization.Deserialize<PasswordEntry>(entryData);
        }

        /// <summary>
        /// Saves no page state; Entry is rebuilt from the navigation parameter each time LoadState
        /// runs.
        /// </summary>
        private void NavigationHelperSaveState(object sender, SaveStateEventArgs e)
        {

        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copies the delegate first, so a handler removed between the null check and the call
            // cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
