using System;
using Windows.UI.Popups;
using WinKee.Common;
using WinKee.Controls;
using WinKee.Models;

namespace WinKee
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;
    using Windows.ApplicationModel.Resources;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Navigation;

    /// <summary>
    /// A page that displays an details about a single entry within the grouped collection.
    /// </summary>
    public sealed partial class EntryDetails : Page, INotifyPropertyChanged
    {
        private readonly NavigationHelper navigationHelper;
        private PasswordEntry entry;

        public EntryDetails()
        {
            this.InitializeComponent();
            this.navigationHelper = new NavigationHelper(this);
            // The helper raises LoadState from OnNavigatedTo, so both handlers must be attached
            // before any navigation reaches this page.
            this.navigationHelper.LoadState += this.NavigationHelperLoadState;
            this.navigationHelper.SaveState += this.NavigationHelperSaveState;

            this.CopyUsernameCommand = new RelayCommand(this.CopyUsernameAction);
            this.CopyPasswordCommand = new RelayCommand(this.CopyPasswordAction);
            this.ShowWarningCommand = new RelayCommand(this.ShowWarningAction);
        }

        /// <summary>
        /// Async void, because the command invokes it without awaiting; the dialog text comes from
        /// the app's string resources.
        /// </summary>
        private async void ShowWarningAction()
        {
            var loader = new ResourceLoader();
            string content = loader.GetString("TaskManagerSecurityWarning");
            MessageDialog dialog = new MessageDialog(content);
            await dialog.ShowAsync();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the <see cref="NavigationHelper"/> associated with this <see cref="Page"/>.
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        public PasswordEntry Entry
        {
            get { return this.entry; }
            set
            {
                this.entry = value;
                // Raising the change lets the hub header, bound to Entry.Title, refresh whenever a
                // new entry is assigned.
                this.OnPropertyChanged("Entry");
            }
        }

        public ICommand CopyUsernameCommand { get; private set; }

        public ICommand CopyPasswordCommand { get; private set; }

        public ICommand ShowWarningCommand { get; private set; }

        #region NavigationHelper registration

        /// <summary>
        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// <para>
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="NavigationHelper.LoadState"/>
        /// and <see cref="NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.
        /// </para>
        /// </summary>
        /// <param name="e">Event data that describes how this page was reached.</param>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedTo(e);
        }

        #endregion

        private void CopyPasswordAction()
        {
            // The first hub section holds the MainEntrySection, so it is brought into view before
            // the field inside it is selected.
            this.EntryHub.ScrollToSection(this.EntryHub.Sections[0]);

            // The section's instance exists only once its template has been realized; until then
            // the command scrolls and does nothing more.
            if (MainEntrySection.Instance == null)
                return;

            MainEntrySection.Instance.SelectPassword();
        }

        private void CopyUsernameAction()
        {
            this.EntryHub.ScrollToSection(this.EntryHub.Sections[0]);

            if (MainEntrySection.Instance == null)
                return;

            MainEntrySection.Instance.SelectUsername();
        }

        /// <summary>
        /// Populates the page with content passed during navigation. Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        /// <param name="sender">
        /// The source of the event; typically <see cref="NavigationHelper"/>
        /// </param>
        /// <param name="e">Event data that provides both the navigation parameter passed to
        /// <see cref="Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session. The state will be null the first time a page is visited.</param>
        private async void NavigationHelperLoadState(object sender, LoadStateEventArgs e)
        {
            var entryData = e.NavigationParameter as string;
            // Both null and an empty string count as no entry; a non-string parameter also lands
            // here because the cast yields null.
            if (string.IsNullOrEmpty(entryData))
            {
                var dialog = new MessageDialog("No entry provided to display. Going back.");
                await dialog.ShowAsync();

                // This navigates forward to a new MainPage rather than going back, so the details
                // page stays in the back stack.
                this.Frame.Navigate(typeof (MainPage));
                // Without this return, the empty parameter would still be handed to the
                // deserializer after the dialog closes.
                return;
            }

            // The navigation parameter is the serialized entry text, not a lookup key, so the page
            // depends on nothing outside what navigation passed in.
            this.Entry = Serialization.Deserialize<PasswordEntry>(entryData);
        }

        /// <summary>
        /// Nothing is saved, so a page restored from an earlier session relies only on the
        /// navigation parameter.
        /// </summary>
        private void NavigationHelperSaveState(object sender, SaveStateEventArgs e)
        {
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler to a local keeps it from becoming null between the check and the
            // call.
            var propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
