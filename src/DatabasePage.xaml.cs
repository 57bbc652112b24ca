/*
 * Shows a password database passed in as a serialized list, filtered and grouped by first letter
 * in a semantic zoom control. LoadState deserializes the navigation parameter into a private list,
 * restores any saved filter text and builds the view; SaveState stores the filter text so it
 * survives leaving the page. Setting SearchString rebuilds the grouped source and then raises
 * PropertyChanged. Lock empties the list and exits the app, while Switch asks for confirmation,
 * empties the list and goes back to MainPage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Navigation;
using WinKee.Common;
using WinKee.Models;
using WinKee.Pages;

namespace WinKee
{
    public sealed partial class DatabasePage : Page, INotifyPropertyChanged
    {
        #region Private fields

        private readonly NavigationHelper navigationHelper;
        /// <summary>
        /// Holds every deserialized entry; filtering only builds new grouped sources from it and
        /// never removes items.
        /// </summary>
        private readonly List<PasswordEntry> originalCollection = new List<PasswordEntry>();
        private string searchString;

        #endregion

        #region Constructors

        public DatabasePage()
        {
            InitializeComponent();

            navigationHelper = new NavigationHelper(this);
            // NavigationHelper raises these events from the OnNavigatedTo and OnNavigatedFrom
            // calls forwarded below, so they must be attached here in the constructor.
            navigationHelper.LoadState += NavigationHelperLoadState;
            navigationHelper.SaveState += NavigationHelperSaveState;

            LockCommand = new RelayCommand(LockAction);
            ClearFilterCommand = new RelayCommand(ClearFilterAction);
            ShowAboutCommand = new RelayCommand(ShowAboutAction);
            SwitchCommand = new RelayCommand(SwitchAction);
            SettingsCommand = new RelayCommand(ShowSettingsAction);
        }

        #endregion

        #region Properties

        public ICommand LockCommand { get; private set; }

        public ICommand SettingsCommand { get; private set; }
        public ICommand SwitchCommand { get; private set; }

        public NavigationHelper NavigationHelper
        {
            get { return navigationHelper; }
        }

        public List<PasswordEntry> OriginalCollection
        {
            get { return originalCollection; }
        }

        public string SearchString
        {
            get { return searchString; }
            set
            {
                searchString = value;
                // The view is rebuilt before the notification, so bindings reading the new text
                // see matching results.
                FilterCollection();
                OnPropertyChanged();
            }
        }

        public ICommand ClearFilterCommand { get; private set; }
        public ICommand ShowAboutCommand { get; private set; }

        #endregion

        #region Overrides

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // With the back stack empty, Back cannot return to the page that opened the database.
            Frame.BackStack.Clear();
            SearchBox.Focus(FocusState.Programmatic);

            navigationHelper.OnNavigatedTo(e);
        }

        #endregion

        #region Methods

        #region Event handlers

        private void FilterCollection()
        {
            // An empty list returns early and leaves the previous source in place, as happens
            // after the list has been cleared.
            if (OriginalCollection.Count == 0)
                return;
            if (string.IsNullOrEmpty(searchString))
            {
                // Without a search, entries with no title are dropped and the rest are grouped by
                // their uppercased first letter, so "bank" and "Blog" share group 'B'.
                PasswordEntries.Source =
                    OriginalCollection.Where(en => !string.IsNullOrEmpty(en.Title))
                                      .OrderBy(en => en.Title)
                                      .GroupBy(en => char.ToUpperInvariant(en.Title[0]))
                                      .OrderBy(g => g.Key)
                                      .ToList();
                // Binding the zoomed-out view to the groups keeps the letter jump list in step
                // with the filtered items.
                ZoomControl.ZoomedOutView.ItemsSource = PasswordEntries.View.CollectionGroups;
            }
            else
            {
                // Matches case-insensitively on title or user name; an untitled entry found by
                // user name goes into group ' ', which sorts before the letters.
                PasswordEntries.Source =
                    OriginalCollection.Where(
                        en =>
                            (!string.IsNullOrEmpty(en.Title) && en.Title.ToUpper().Contains(searchString.ToUpper()))
                            || (!string.IsNullOrEmpty(en.UserName) && en.UserName.ToUpper().Contains(searchString.ToUpper())))
                                      .OrderBy(en => en.Title)
                                      .GroupBy(en => string.IsNullOrEmpty(en.Title) ? ' ' : char.ToUpperInvariant(en.Title[0]))
                                      .OrderBy(g => g.Key)
                                      .ToList();
                ZoomControl.ZoomedOutView.ItemsSource = PasswordEntries.View.CollectionGroups;
            }
        }

        private void ListViewBase_OnItemClick(object sender, ItemClickEventArgs e)
        {
            var entry = e.ClickedItem as PasswordEntry;
            // The entry is serialized because the navigation parameter is passed as a string.
            Frame.Navigate(typeof (EntryDetails), Serialization.Serialize(entry));
        }

        private void LockAction()
        {
            // Going through the property refilters and notifies while the list still holds the
            // entries.
            SearchString = null;
            originalCollection.Clear();
            Application.Current.Exit();
        }

        private async void NavigationHelperLoadState(object sender, LoadStateEventArgs e)
        {
            // Retrieve database
            var entriesData = e.NavigationParameter as string;
            if (string.IsNullOrEmpty(entriesData))
            {
                // Awaiting the dialog keeps Exit from running before the user has seen the message,
                // without blocking the UI thread that shows it.
                await new MessageDialog("No database provided on navigation to DatabasePage. Application will terminate.").ShowAsync();
                Application.Current.Exit();
                return;
            }

            // AddRange appends to whatever the list already holds.
            originalCollection.AddRange(Serialization.Deserialize<List<PasswordEntry>>(entriesData));
            // Restore search string if the page is in the stack
            if (e.PageState != null)
            {
                object filter;
                e.PageState.TryGetValue("Filter", out filter);
                // The field is set rather than the property, so filtering runs once below after
                // loading; a missing key gives null, which shows all titled entries.
                searchString = filter as string;
            }
            FilterCollection();
        }

        private void NavigationHelperSaveState(object sender, SaveStateEventArgs e)
        {
            // Saved under the same "Filter" key that LoadState reads back.
            e.PageState["Filter"] = searchString;
        }

        // Fires the property changed event
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local means the null check and the call use the same delegate.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void ClearFilterAction()
        {
            // An empty string takes the same no-search branch as null.
            SearchString = string.Empty;
        }

        private void ShowAboutAction()
        {
            Frame.Navigate(typeof (AboutPage));
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all on focus lets new typing replace the old filter.
            SearchBox.SelectAll();
        }

        private void ShowSettingsAction()
        {
            Frame.Navigate(typeof(SettingsPage));
        }

        private async void SwitchAction()
        {
            var dialog = new MessageDialog("This will lock and close your current database. Do you wish to continue?", "Switch databases");
            // Only "Yes" runs LockDatabase; "No" closes the dialog with no effect.
            dialog.Commands.Add(new UICommand("Yes", LockDatabase));
            dialog.Commands.Add(new UICommand("No", command => { }));

            await dialog.ShowAsync();
        }

        private void LockDatabase(IUICommand command)
        {
            Frame.BackStack.Clear();
            OriginalCollection.Clear();
            // The field is set directly, so no refilter or PropertyChanged happens on the emptied
            // list.
            searchString = string.Empty;

            Frame.Navigate(typeof (MainPage));

        }

        #endregion

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #endregion
    }
}
