/*
 * Shows a deserialized password database in two views: a flat list filtered by a search string,
 * and a folder view that moves through groups using a stack. Loading state turns the serialized
 * root group from the navigation parameter into a tree, gathers every entry into one list,
 * restores any saved filter and folder path, reads the display settings, and then builds the
 * breadcrumb and the filtered list. The hardware back button and folder clicks push and pop the
 * folder stack, and the breadcrumb and current items are rebuilt after each change. Saving state
 * stores the filter and the whole stack. Locking exits the app, and switching clears the page's
 * data and returns to the main page.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation.Collections;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using WinKee.Common;
using WinKee.Models;

#endregion

namespace WinKee.Pages
{
    public sealed partial class DatabasePage : Page, INotifyPropertyChanged
    {
        private readonly NavigationHelper navigationHelper;
        /// <summary>
        /// Holds the entries of every group in the tree, gathered by the load-state handler, and is
        /// the only source the list view filters from.
        /// </summary>
        private readonly List<PasswordEntry> originalCollection;
        /// <summary>
        /// Top is the folder shown in folder view; the bottom is the root group, which the
        /// breadcrumb skips.
        /// </summary>
        private readonly Stack<PasswordGroup> folderNavigationStack;

        private string searchString;
        /// <summary>
        /// Subgroups followed by entries of the folder currently shown.
        /// </summary>
        private IList<object> currentItems;
        private string breadcrumb;

        public DatabasePage()
        {
            originalCollection = new List<PasswordEntry>();
            folderNavigationStack = new Stack<PasswordGroup>();

            InitializeComponent();

            navigationHelper = new NavigationHelper(this);
            navigationHelper.LoadState += NavigationHelperLoadState;
            navigationHelper.SaveState += NavigationHelperSaveState;

            LockCommand = new RelayCommand(LockAction);
            ClearFilterCommand = new RelayCommand(ClearFilterAction);
            ShowAboutCommand = new RelayCommand(ShowAboutAction);
            SwitchCommand = new RelayCommand(SwitchAction);
            SettingsCommand = new RelayCommand(ShowSettingsAction);
            ToFolderViewCommand = new RelayCommand(SwitchToFolderView);
            ToListViewCommand = new RelayCommand(SwitchToListView);

            // Removing before adding keeps a single subscription, because the same handler is
            // attached again in OnNavigatedTo and in the load-state handler.
            HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
            HardwareButtons.BackPressed += HardwareButtonsOnBackPressed;

            // The setting defaults to false, so list view is used until folder view has been
            // chosen once.
            if (ApplicationData.Current.LocalSettings.ReadSetting(Definitions.DefaultViewSettingKey, false))
            {
                SwitchToFolderView();
            }
            else
            {
                SwitchToListView();
            }
        }

        public string Breadcrumb
        {
            get
            {
                return breadcrumb;
            }
            set
            {
                breadcrumb = value;
                OnPropertyChanged();
            }
        }

        public ICommand LockCommand { get; private set; }
        public ICommand SettingsCommand { get; private set; }
        public ICommand SwitchCommand { get; private set; }
        public NavigationHelper NavigationHelper => navigationHelper;

        public List<PasswordEntry> OriginalCollection => originalCollection;

        public string SearchString
        {
            get
            {
                return searchString;
            }
            set
            {
                searchString = value;
                // The filter runs before the change notification, so the list is updated by the
                // time bound controls react.
                FilterCollection();
                OnPropertyChanged();
            }
        }

        public ICommand ClearFilterCommand { get; private set; }
        public ICommand ShowAboutCommand { get; private set; }
        public ICommand ToFolderViewCommand { get; private set; }
        public ICommand ToListViewCommand { get; private set; }
        public PasswordGroup RootGroup { get; private set; }

        public Visibility UsernameVisibility { get; private set; }
        public Visibility ColoredTitleVisibility { get; private set; }
        public Visibility PlainTitleVisibility { get; private set; }

        public IList<object> CurrentItems
        {
            get
            {
                return currentItems;
            }
            private set
            {
                currentItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// With only the root on the stack the event is left unhandled, so the system's default
        /// back handling runs. Example: with root, A, B on the stack, B is popped, A's items are
        /// shown and the breadcrumb becomes "/A".
        /// </summary>
        internal void HardwareButtonsOnBackPressed(object sender, BackPressedEventArgs backPressedEventArgs)
        {
            if (folderNavigationStack.Count <= 1)
            {
                return;
            }
            backPressedEventArgs.Handled = true;

            folderNavigationStack.Pop();
            SetCurrentItems(folderNavigationStack.Peek());
            SetBreadcrumb();
        }

        #region PageStateManagement

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
            HardwareButtons.BackPressed += HardwareButtonsOnBackPressed;
            // Emptying the back stack means the frame has no earlier page to go back to from here.
            Frame.BackStack.Clear();
            SearchBox.Focus(FocusState.Pointer);
            navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
            navigationHelper.OnNavigatedFrom(e);
        }

        private void FilterCollection()
        {
            // With no entries loaded, the current source is left as it is.
            if (OriginalCollection.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(searchString))
            {
                // Entries with an empty title are dropped, the rest are sorted by title, bucketed
                // by GroupingKey, and the buckets are ordered by key.
                PasswordEntries.Source = OriginalCollection.Where(en => !string.IsNullOrEmpty(en.Title)).OrderBy(en => en.Title).GroupBy(en => en.GroupingKey).OrderBy(g => g.Key).ToList();
                // The zoomed-out view lists the same buckets, so it can jump to a group.
                ZoomControl.ZoomedOutView.ItemsSource = PasswordEntries.View.CollectionGroups;
                return;
            }

            // Matching ignores case because both sides are upper-cased: "mail" matches the title
            // "Gmail". An entry with an empty title is still kept here when its user name matches.
            PasswordEntries.Source =
                OriginalCollection.Where(
                    en =>
                        !string.IsNullOrEmpty(en.Title) && en.Title.ToUpper().Contains(searchString.ToUpper()) ||
                        !string.IsNullOrEmpty(en.UserName) && en.UserName.ToUpper().Contains(searchString.ToUpper()))
                    .OrderBy(en => en.Title)
                    .GroupBy(en => en.GroupingKey)
                    .OrderBy(g => g.Key)
                    .ToList();
            ZoomControl.ZoomedOutView.ItemsSource = PasswordEntries.View.CollectionGroups;
        }

        private void ListViewBase_OnItemClick(object sender, ItemClickEventArgs e)
        {
            var entry = e.ClickedItem as PasswordEntry;
            // The details page receives the entry as a serialized string, not as an object
            // reference.
            Frame.Navigate(typeof(EntryDetails), Serialization.Serialize(entry));
        }

        private void LockAction()
        {
            // Setting the property rather than the field also runs the filter.
            SearchString = null;
            originalCollection.Clear();
            Application.Current.Exit();
        }

        private async void NavigationHelperLoadState(object sender, LoadStateEventArgs e)
        {
            var rootGroupSerialized = e.NavigationParameter as string;

            if (string.IsNullOrEmpty(rootGroupSerialized))
            {
                var dialog = new MessageDialog("No database provided on navigation to DatabasePage. Application will terminate.");
                // Awaiting the dialog keeps the UI thread free to show it, and the exit happens
                // only after the user has dismissed it.
                await dialog.ShowAsync();
                Application.Current.Exit();
                return;
            }

            HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
            HardwareButtons.BackPressed += HardwareButtonsOnBackPressed;

            // The parameter is a serialized root group. Its absence is handled above by showing a
            // message and exiting.
            RootGroup = Serialization.Deserialize<PasswordGroup>(rootGroupSerialized);

            SetCurrentItems(RootGroup);

            // The root is pushed only when the stack is empty, so a reload does not stack a second
            // root.
            if (folderNavigationStack.Count == 0)
            {
                folderNavigationStack.Push(RootGroup);
            }

            // Breadth-first walk: each group's subgroups are queued, and its entries are added to
            // the flat list.
            var queue = new Queue<PasswordGroup>();
            queue.Enqueue(RootGroup);

            PasswordGroup currentParent;
            while (queue.Count > 0)
            {
                currentParent = queue.Dequeue();
                foreach (var pwGroup in currentParent.Groups)
                {
                    queue.Enqueue(pwGroup);
                }
                OriginalCollection.AddRange(currentParent.Entries);
            }

            if (e.PageState != null)
            {
                object filter;
                e.PageState.TryGetValue("Filter", out filter);
                // The field is set directly, so no filter runs yet; FilterCollection runs once at
                // the end.
                searchString = filter as string;

                object folderStack;
                e.PageState.TryGetValue("NavigationStack", out folderStack);
                // The saved array is top-first. Reverse makes it root-first, and Skip(1) leaves
                // out the root pushed above. Example: saved [B, A, root] pushes A, then B, and
                // shows B.
                var folderGroups = Serialization.Deserialize<PasswordGroup[]>((string)folderStack);
                foreach (var group in folderGroups.Reverse().Skip(1))
                {
                    folderNavigationStack.Push(group);
                }
                SetCurrentItems(folderGroups[0]);
            }

            // The lists show user names and entry colours only when the settings are on.
            var settings = ApplicationData.Current.LocalSettings;
            // Both settings default to false, which hides user names and shows plain titles.
            UsernameVisibility = settings.ReadSetting(Definitions.DisplayUsernamesInListSettingKey, false) ? Visibility.Visible : Visibility.Collapsed;
            var useEntryColors = settings.ReadSetting(Definitions.UseEntryColorsSettingKey, false);
            ColoredTitleVisibility = useEntryColors ? Visibility.Visible : Visibility.Collapsed;
            PlainTitleVisibility = useEntryColors ? Visibility.Collapsed : Visibility.Visible;

            SetBreadcrumb();
            FilterCollection();
        }

        private void NavigationHelperSaveState(object sender, SaveStateEventArgs e)
        {
            e.PageState["Filter"] = searchString;
            // Stack.ToArray returns the top first, which is the order the load-state handler
            // expects.
            e.PageState["NavigationStack"] = Serialization.Serialize(folderNavigationStack.ToArray());
        }

        #endregion

        #region OnPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region ClearFilterAction

        private void ClearFilterAction()
        {
            // Setting the property to empty reruns the filter, which brings back the full list.
            SearchString = string.Empty;
        }

        #endregion

        #region ShowAboutAction

        private void ShowAboutAction()
        {
            Frame.Navigate(typeof(AboutPage));
        }

        #endregion

        #region SearchBoxFocus

        private void SearchBoxGotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all on focus means typing replaces the old filter instead of adding to it.
            SearchBox.SelectAll();
        }

        #endregion

        #region ShowSettingsAction

        private void ShowSettingsAction()
        {
            Frame.Navigate(typeof(SettingsPage));
        }

        #endregion

        #region SwitchAction

        private async void SwitchAction()
        {
            var dialog = new MessageDialog("This will lock and close your current database. Do you wish to continue?", "Switch databases");
            // Only "Yes" leads to LockDatabase; "No" closes the dialog and does nothing else.
            dialog.Commands.Add(new UICommand("Yes", LockDatabase));
            dialog.Commands.Add(new UICommand("No", command => { }));
            await dialog.ShowAsync();
        }

        private void LockDatabase(IUICommand command)
        {
            // The back stack and entries are cleared before navigating, so the unlocked data
            // cannot be reached by going back.
            Frame.BackStack.Clear();
            OriginalCollection.Clear();
            // The field is reset without the property, so no filter runs on the now-empty
            // collection.
            searchString = string.Empty;
            Frame.Navigate(typeof(MainPage));
        }

        #endregion

        private void SwitchToFolderView()
        {
            // The choice is saved, so the constructor opens the same view next time.
            ApplicationData.Current.LocalSettings.Values[Definitions.DefaultViewSettingKey] = true;

            VisualStateManager.GoToState(this, "ByFolderState", true);

            ToFolderViewButton.Visibility = Visibility.Collapsed;
            ToListViewButton.Visibility = Visibility.Visible;
        }

        private void SwitchToListView()
        {
            ApplicationData.Current.LocalSettings.Values[Definitions.DefaultViewSettingKey] = false;

            VisualStateManager.GoToState(this, "ByNameState", true);

            ToFolderViewButton.Visibility = Visibility.Visible;
            ToListViewButton.Visibility = Visibility.Collapsed;
        }

        private void FolderListItemClick(object sender, ItemClickEventArgs e)
        {
            // A group click descends into that folder; an entry click opens its details. Other
            // item types are ignored.
            var group = e.ClickedItem as PasswordGroup;
            if (group != null)
            {
                folderNavigationStack.Push(group);
                SetCurrentItems(group);
                SetBreadcrumb();
                return;
            }

            var entry = e.ClickedItem as PasswordEntry;
            if (entry != null)
            {
                Frame.Navigate(typeof(EntryDetails), Serialization.Serialize(entry));
            }
        }

        private void SetCurrentItems(PasswordGroup group)
        {
            // Groups come before entries. Union also drops items that compare equal, so duplicates
            // appear once.
            CurrentItems = group.Groups.Union(group.Entries.Cast<object>()).ToList();
        }

        private void SetBreadcrumb()
        {
            // Reversing the stack gives root-first order, and the root itself is skipped. Example:
            // root, Email, Work gives "/Email/Work"; only the root gives "/".
            Breadcrumb = "/" + string.Join("/", folderNavigationStack.Reverse().Skip(1).Select(g => g.GroupName));
        }
    }
}
