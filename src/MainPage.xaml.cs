/*
 * Runs the unlock screen. The user picks a database and an optional key file through the phone's
 * continuation file picker, or the database arrives as a navigation parameter, and then the user
 * enters a password. Whenever a database stream is set, OpenDatabaseStream reads its header and
 * times a fixed key transformation run to estimate how long opening will take. OpenAction builds a
 * composite key from the password and key file and opens the database on a worker thread with a
 * cancellation token. It collects entries group by group, leaving out the recycle bin, and
 * navigates to the database page with the serialized list. Bound properties raise PropertyChanged
 * so that visibility flags, names and the estimate reach the XAML.
 */
using WinKeeLib.Keys;
using KeePassLib;
using KeePassLib.Keys;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Phone.UI.Input;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using WinKee.Common;
using WinKee.Models;
using WinKee.Pages;
using CompositeKey = WinKeeLib.Keys.CompositeKey;
using InvalidCompositeKeyException = WinKeeLib.Keys.InvalidCompositeKeyException;

namespace WinKee
{
    /// <summary>
    /// Main page.
    /// </summary>
    public sealed partial class MainPage : Page, IFileOpenPickerContinuable, INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the page's navigation events, which OnNavigatedTo and OnNavigatedFrom forward
        /// to it.
        /// </summary>
        private readonly NavigationHelper navigationHelper;

        /// <summary>
        /// Number of key encryption rounds in the benchmark.
        /// </summary>
        private const long KeyBenchmarkRounds = 10000;

        public MainPage()
        {
            InitializeComponent();

            navigationHelper = new NavigationHelper(this);

            // Each command wraps a parameterless action that XAML buttons bind to. The Enter key
            // in the password box also runs OpenCommand.
            SelectDatabaseCommand = new RelayCommand(SelectDatabaseAction);
            AddKeyfileCommand = new RelayCommand(AddKeyfileAction);
            RemoveKeyfileCommand = new RelayCommand(RemoveKeyfileAction);
            OpenCommand = new RelayCommand(OpenAction);
            CancelCommand = new RelayCommand(CancelAction);
            ShowAboutCommand = new RelayCommand(ShowAboutAction);

            // OnLoaded picks the starting visual state depending on whether FileStream is already
            // set.
            Loaded += OnLoaded;
            // OpenAction removes this handler before it leaves the page.
            HardwareButtons.BackPressed += HardwareButtonsOnBackPressed;
        }

        #region Fields

        private bool displayPassword;
        private string fileName;
        private string filePath;
        private BitmapImage imageSource;
        private string password;
        private string keyfileName;
        private string keyfilePath;
        /// <summary>
        /// The open key file. A non-null value is what makes OpenAction add a key file to the
        /// composite key.
        /// </summary>
        private IRandomAccessStream keyfileStream;
        /// <summary>
        /// The open database stream. Null means no database is chosen, and OpenAction refuses to
        /// start.
        /// </summary>
        private IRandomAccessStream fileStream;
        /// <summary>
        /// Replaced at each unlock attempt. CancelAction signals it, and OpenAction checks it
        /// afterwards to decide whether to navigate.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        private bool isDecrypting;
        private Visibility isPickFileVisible;
        private Visibility isAddKeyfileVisible;
        private Visibility isRemoveKeyfileVisible;
        private Visibility isUnlockVisible;
        private Visibility isCancelVisible;
        /// <summary>
        /// Key transformation rounds read from the database header, used to scale the benchmark
        /// time.
        /// </summary>
        private long keyTransformationRounds;
        /// <summary>
        /// The estimate in seconds, rounded to two decimals, with a tenth added as margin.
        /// </summary>
        private double estimatedOpeningTime;

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// The plain text box and the password box are swapped by visual states, so the setter
        /// moves the page to the matching state as well as notifying bindings.
        /// </summary>
        public bool DisplayPassword
        {
            get { return displayPassword; }
            set
            {
                displayPassword = value;
                VisualStateManager.GoToState(this, value ? "FileOpenStateText" : "FileOpenStatePass", true);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Setting this does not dispose the previous stream. The picker continuation disposes the
        /// old one itself before assigning a new one.
        /// </summary>
        public IRandomAccessStream FileStream
        {
            get { return fileStream; }
            set
            {
                fileStream = value;
                OnPropertyChanged();
            }
        }

        public BitmapImage ImageSource
        {
            get { return imageSource; }
            set
            {
                imageSource = value;
                OnPropertyChanged();
            }
        }

        public NavigationHelper NavigationHelper
        {
            get { return navigationHelper; }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged();
            }
        }

        public string SelectedFileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                OnPropertyChanged();
            }
        }

        public string SelectedFilePath
        {
            get { return filePath; }
            set
            {
                filePath = value;
                OnPropertyChanged();
            }
        }

        public ICommand SelectDatabaseCommand { get; private set; }

        public ICommand AddKeyfileCommand { get; private set; }
        public ICommand OpenCommand { get; private set; }
        public ICommand RemoveKeyfileCommand { get; private set; }
        
        public string KeyfileName
        {
            get
            {
                return keyfileName;
            }
            set
            {
                keyfileName = value;
                OnPropertyChanged();
            }
        }

        public string KeyfilePath
        {
            get { return keyfilePath; }
            set
            {
                keyfilePath = value;
                OnPropertyChanged();
            }
        }

        public IRandomAccessStream KeyfileStream
        {
            get { return keyfileStream; }
            set
            {
                keyfileStream = value;
                OnPropertyChanged();
            }
        }
        public ICommand ShowAboutCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public bool IsDecrypting
        {
            get {return isDecrypting; }
            set
            {
                isDecrypting = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsPickFileVisible
        {
            get
            {
                return isPickFileVisible;
            }
            set
            {
                isPickFileVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsAddKeyfileVisible
        {
            get
            {
                return isAddKeyfileVisible;
            }
            set
            {
                isAddKeyfileVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsRemoveKeyfileVisible
        {
            get
            {
                return isRemoveKeyfileVisible;
            }
            set
            {
                isRemoveKeyfileVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsUnlockVisible
        {
            get
            {
                return isUnlockVisible;
            }
            set
            {
                isUnlockVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsCancelVisible
        {
            get
            {
                return isCancelVisible;
            }
            set
            {
                isCancelVisible = value;
                OnPropertyChanged();
            }
        }

        public long KeyTransformationRounds
        {
            get
            {
                return keyTransformationRounds;
            }
            set
            {
                keyTransformationRounds = value;
                OnPropertyChanged();
            }
        }

        #endregion
        /// <summary>
        /// Method executed once file has been opened.
        /// </summary>
        /// <param name="args">File open picker continuation paramters.</param>
        public async void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs args)
        {
            // An empty file list means the picker was dismissed without a choice, so nothing
            // changes.
            if (args.Files.Count <= 0)
            {
                return;
            }
            // The tag was stored by SelectDatabaseAction or AddKeyfileAction before the picker
            // opened. A missing or unknown tag matches no case and does nothing.
            string currentOperation = args.ContinuationData["Operation"] as string;
            switch (currentOperation)
            {
                case "SelectDB":
                    VisualStateManager.GoToState(this, "FileOpenStatePass", true);
                    var newFile = args.Files[0];
                    IsAddKeyfileVisible = Visibility.Visible;
                    SelectedFilePath = newFile.Path;
                    SelectedFileName = newFile.Name;

                    // The new stream is opened before the old one is disposed, so if opening
                    // throws, the previous database stays in place.
                    IRandomAccessStream stream = await newFile.OpenAsync(FileAccessMode.Read);
                    // A database picked before is released.
                    if (FileStream != null)
                        FileStream.Dispose();
                    FileStream = stream;
                    // Reads the header of the newly chosen database and refreshes the estimate.
                    OpenDatabaseStream();
                    break;

                case "AddKeyfiles":
                    // Only the first picked file is used. The previous key file stream is disposed
                    // before the new one replaces it.
                    KeyfileName = args.Files[0].Name;
                    KeyfilePath = args.Files[0].Path;
                    if (KeyfileStream != null)
                        KeyfileStream.Dispose();
                    KeyfileStream = await args.Files[0].OpenAsync(FileAccessMode.Read);
                    IsRemoveKeyfileVisible = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Times ten runs of KeyBenchmarkRounds transformations on a zero key and seed, then reads
        /// KeyEncryptionRounds from the database header. It scales the average run time by the
        /// ratio of the two round counts. The benchmark sits outside the try block, so only header
        /// and focus failures reach HandleException. On success, the field that matches
        /// DisplayPassword gets focus and the unlock button is shown.
        /// </summary>
        private void OpenDatabaseStream()
        {
            // Start and Stop are paired inside the loop and the stopwatch is never reset, so only
            // the transformation calls are timed and their times add up.
            Stopwatch stopwatch = new Stopwatch();
            for (var i = 0; i < 10; i++)
            {
                stopwatch.Start();
                // perform 10,000 AES-256 ECB encryption operations on a fake 32-byte key and seed
                CompositeKey.TransformKeyManaged(new byte[32], new byte[32], KeyBenchmarkRounds, CancellationToken.None);
                stopwatch.Stop();
            }
            try
            {
                PwDatabase localDb = new PwDatabase();
                // A fresh input stream at position 0 is taken, so earlier reads of FileStream do
                // not shift where the header is read from.
                localDb.ReadHeader(FileStream.GetInputStreamAt(0L).AsStreamForRead());
                KeyTransformationRounds = (long)localDb.KeyEncryptionRounds;
                // The stopwatch is never reset, so Elapsed covers all ten benchmark runs, and
                // dividing its ticks by 10 gives the average ticks for one run of
                // KeyBenchmarkRounds. The round ratio is divided as a double, so it keeps its
                // fraction. Example: 60,000 rounds gives a ratio of 6; a total of 2 s is
                // 20,000,000 ticks, or 2,000,000 per run; 6 × 2,000,000 ticks is 1.2 s. 6,000
                // rounds give a ratio of 0.6 and 0.12 s.
                double seconds = new TimeSpan((long)((double)KeyTransformationRounds / KeyBenchmarkRounds * (stopwatch.Elapsed.Ticks / 10L))).TotalSeconds;
                // A tenth is added before rounding to two decimals. The 1.2 s example becomes 1.32
                // s, and 0.12 s becomes 0.132, shown as 0.13.
                EstimatedOpeningTime = Math.Round(seconds + seconds / 10d, 2);
                if (DisplayPassword)
                {
                    PasswordTextBox.Focus(FocusState.Programmatic);
                }
                else
                {
                    PasswordBox.Focus(FocusState.Programmatic);
                }
                IsUnlockVisible = Visibility.Visible;
            }
            catch (Exception thrownException)
            {
                HandleException(thrownException);
            }
        }
        public double EstimatedOpeningTime
        {
            get
            {
                return estimatedOpeningTime;
            }
            set
            {
                estimatedOpeningTime = value;
                OnPropertyChanged();
            }
        }

        #region Page state management

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The picker is always offered. The other buttons depend on whether a database arrived
            // with the navigation.
            IsPickFileVisible = Visibility.Visible;
            var parameter = e.Parameter as string;
            if (!string.IsNullOrEmpty(parameter))
            {
                // The parameter is expected as a display name, a '|' and the database bytes in
                // Base64. The Base64 alphabet has no '|', so the split works as long as the name
                // contains none; a name holding '|' would shift the content into parameters[2].
                string[] parameters = parameter.Split('|');
                IsAddKeyfileVisible = Visibility.Visible;
                IsUnlockVisible = Visibility.Visible;

                // The bytes go into a fixed temporary file, replacing any earlier copy, so a file
                // stream can be opened on them just like a picked database.
                var dataFile = ApplicationData.Current.TemporaryFolder.CreateFileAsync("temporary.kdbx", CreationCollisionOption.ReplaceExisting).AsTask().Result;
                FileIO.WriteBytesAsync(dataFile, Convert.FromBase64String(parameters[1])).AsTask().Wait();

                SelectedFilePath = "<temporary path>";
                SelectedFileName = parameters[0];
                FileStream = dataFile.OpenAsync(FileAccessMode.Read).AsTask().Result;

                // The password fields start empty and hidden on every arrival, with or without a
                // parameter.
                DisplayPassword = false;
                Password = string.Empty;

                OpenDatabaseStream();
            }
            else
            {
                // Without a parameter no database is kept, so OpenAction will ask for a file
                // first.
                FileStream = null;
                IsAddKeyfileVisible = Visibility.Collapsed;
                IsUnlockVisible = Visibility.Collapsed;
                DisplayPassword = false;
                Password = string.Empty;
            }
            // The remove-key-file and cancel buttons are offered only later, after a key file is
            // picked or while decrypting.
            IsRemoveKeyfileVisible = Visibility.Collapsed;
            IsCancelVisible = Visibility.Collapsed;
            // Clearing the back stack leaves this page as the root. The hardware back button exits
            // the app through HardwareButtonsOnBackPressed.
            Frame.BackStack.Clear();
            navigationHelper.OnNavigatedTo(e);
        }

        #endregion
        
        /// <summary>
        /// The picker may suspend the app, and the chosen file then arrives in
        /// ContinueFileOpenPicker, where the "SelectDB" tag routes it. If the picker fails, a
        /// dialog is shown and the app exits once the dialog completes.
        /// </summary>
        private static void SelectDatabaseAction()
        {
            // Display file open picker to choose database
            FileOpenPicker openPicker = new FileOpenPicker();
            openPicker.FileTypeFilter.Add(".kdbx");

            try
            {
                // Specify operation in ContinuationData to determine what to do after picking file
                openPicker.ContinuationData["Operation"] = "SelectDB";
                (Application.Current as App).ContinuationManager.MarkAsStale();
                // Use heavier PickSingleFileAndContinue in order to get file after suspension
                openPicker.PickSingleFileAndContinue();
            }
            catch (Exception)
            {
                MessageDialog messageDialog = new MessageDialog("Exception while trying to open the file picker. Please restart the application.");
                messageDialog.Title = "File picker exception";
                messageDialog.Commands.Add(new UICommand("OK"));
                messageDialog.ShowAsync().Completed = (result, status) => Application.Current.Exit();
            }
        }

        /// <summary>
        /// Follows the same continuation flow as SelectDatabaseAction, but with the "AddKeyfiles"
        /// tag. Only .txt, .bin and .key files are offered.
        /// </summary>
        private static void AddKeyfileAction()
        {
            // Display file open picker to choose keyfile
            FileOpenPicker picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".txt");
            picker.FileTypeFilter.Add(".bin");
            picker.FileTypeFilter.Add(".key");

            try
            {
                // Specify operation in ContinuationData to determine what to do after picking file
                picker.ContinuationData["Operation"] = "AddKeyfiles";
                (Application.Current as App).ContinuationManager.MarkAsStale();
                // Use heavier PickSingleFileAndContinue in order to get file after suspension
                picker.PickSingleFileAndContinue();
            }
            catch (Exception)
            {
                MessageDialog messageDialog = new MessageDialog("Exception while trying to open the file picker. Please restart the application.");
                messageDialog.Title = "File picker exception";
                messageDialog.Commands.Add(new UICommand("OK"));
                messageDialog.ShowAsync().Completed = (result, status) => Application.Current.Exit();
            }
        }

        /// <summary>
        /// Marking the event handled stops the default back navigation, and the app closes instead.
        /// OpenAction unsubscribes this handler before leaving, so it no longer fires on later
        /// pages.
        /// </summary>
        void HardwareButtonsOnBackPressed(object sender, BackPressedEventArgs backPressedEventArgs)
        {
            backPressedEventArgs.Handled = true;
            Application.Current.Exit();
        }

        /// <summary>
        /// If a database stream is already set, as from a navigation parameter, the page goes
        /// straight to the password state with focus in the password box. Otherwise the picker
        /// state is shown.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (FileStream != null)
            {
                VisualStateManager.GoToState(this, "FileOpenStatePass", true);
                PasswordBox.Focus(FocusState.Programmatic);
            }
            else
            {
                VisualStateManager.GoToState(this, "PickerState", true);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. The handler is copied to a local
        /// so that a subscriber removed between the null check and the call cannot cause a null
        /// reference.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Enter in the password box runs the same command as the unlock button.
        /// </summary>
        private void PasswordBox_OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                OpenCommand.Execute(null);
            }
        }

        /// <summary>
        /// Checks that a database and a password or key file are present, then switches the UI to
        /// its decrypting state. It opens the database and collects entries on a worker thread.
        /// Errors from the worker are kept in thrownException and shown only after the UI is
        /// restored. A cancelled run restores the UI and stays on this page.
        /// </summary>
        async void OpenAction()
        {
            if (FileStream == null)
            {
                MessageDialog dialog = new MessageDialog("You must pick a file to open first.", "Pick a file");
                dialog.Commands.Add(new UICommand("OK"));
                await dialog.ShowAsync();
                return;
            }
            // At least one key part is required; with both empty there is nothing to build the
            // composite key from.
            if (string.IsNullOrEmpty(PasswordBox.Password) && KeyfileStream == null)
            {
                MessageDialog dialog = new MessageDialog("You must specify a password or choose a key file.");
                dialog.Title = "Password required";
                dialog.Commands.Add(new UICommand("OK"));
                await dialog.ShowAsync();
                return;
            }
            VisualStateManager.GoToState(this, "DecryptingState", true);
            // Open database file on background thread as this could take a while.
            Exception thrownException = null;
            IsPickFileVisible = Visibility.Collapsed;
            IsAddKeyfileVisible = Visibility.Collapsed;
            IsUnlockVisible = Visibility.Collapsed;
            IsRemoveKeyfileVisible = Visibility.Collapsed;
            IsCancelVisible = Visibility.Visible;
            // A fresh source per attempt means a cancel from an earlier attempt does not affect
            // this one.
            cancellationSource = new CancellationTokenSource();

            StatusBar statusBar = StatusBar.GetForCurrentView();
            // A null progress value shows the status bar indicator as indeterminate, since no
            // progress is reported while the database opens.
            statusBar.ProgressIndicator.ProgressValue = null;
            await statusBar.ShowAsync();
            await statusBar.ProgressIndicator.ShowAsync();
            
            // The key text is read here on the UI thread, because the worker delegate below cannot
            // touch the controls.
            string pass = DisplayPassword ? PasswordTextBox.Text : PasswordBox.Password;
            // Filled by the worker and read only after the await completes, so the two threads
            // never use it at the same time.
            List<PasswordEntry> list = new List<PasswordEntry>();
            IsDecrypting = true;     
            // Decrypt the database asynchronously
            await Task.Run(delegate
            {
                try
                {
                    CompositeKey compKey = new CompositeKey();

                    // Add password key if password is specified
                    if (!string.IsNullOrEmpty(pass))
                    {
                        compKey.AddUserKey(new KcpPassword(pass));
                    }

                    // Add keyfile key if a keyfile is specified
                    if (KeyfileStream != null)
                    {
                        // The key file stream is rewound because an earlier attempt may have read
                        // it to the end. Without the rewind, a retry would read nothing.
                        KeyfileStream.Seek(0L);
                        compKey.AddUserKey(new KcpKeyFile(KeyfileStream.AsStreamForRead()));
                    }

                    PwDatabase db = new PwDatabase();

                    // The token lets CancelAction interrupt the open. A cancellation that ends in
                    // OperationCanceledException is caught below and ignored.
                    db.Open(FileStream.GetInputStreamAt(0L).AsStreamForRead(), compKey,null, cancellationSource.Token);

                    // Completely decrypted the database, now add the entries to database view

                    // Create breadth-first search queue
                    Queue<PwGroup> queue = new Queue<PwGroup>();

                    // Enqueue root, since on most databases, root entries are all (besides those in the recycle bin) and
                    // first few subgroups are the root subgroups
                    queue.Enqueue(db.RootGroup);
                    
                    while (queue.Count > 0)
                    {
                        // Dequeue a group
                        PwGroup group = queue.Dequeue();

                        // Enqueue all subgroups except subgroups in the recycle bin
                        foreach (PwGroup subgroup in group.Groups.Where(g => !db.RecycleBinEnabled || !g.Uuid.Equals(db.RecycleBinUuid)))
                        {
                            queue.Enqueue(subgroup);
                        }

                        // Add all entries for this group
                        list.AddRange(group.Entries.Select(entry => new PasswordEntry(entry)));
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Kept rather than rethrown, so the UI can be restored on the UI thread before
                    // the error dialog appears.
                    thrownException = ex;
                }
            });
            // "Uncheck" the DisplayPassword checkbox (doesn't work as a simple binding)
            DisplayPasswordCheckBox.IsChecked = false;
            VisualStateManager.GoToState(this, "FileOpenStatePass", true);
            await statusBar.HideAsync();
            await statusBar.ProgressIndicator.HideAsync();
            IsDecrypting = false;
            IsPickFileVisible = Visibility.Visible;
            IsAddKeyfileVisible = Visibility.Visible;
            IsUnlockVisible = Visibility.Visible;
            // The remove button comes back only if a key file is still set.
            IsRemoveKeyfileVisible = KeyfileStream != null ? Visibility.Visible : Visibility.Collapsed;
            IsCancelVisible = Visibility.Collapsed;
            // On error the page stays where it is, so the user can retry with different keys.
            if (thrownException != null)
            {
                await HandleException(thrownException);
                return;
            }
            // A cancel also blocks navigation when it came after the database had finished
            // opening, and the collected list is then discarded.
            if (!cancellationSource.IsCancellationRequested)
            {
                // Remove back button listener
                HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
                
                // The entries travel to DatabasePage as a serialized navigation parameter.
                Frame.Navigate(typeof(DatabasePage), Serialization.Serialize(list));
            }
        }

        /// <summary>
        /// Chooses a message by exception type. It then overrides the message and the title when
        /// the exception text is exactly "The file is corrupted.", which the dialog presents as a
        /// likely wrong password. The Report button passes the exception on to ErrorReporter.
        /// </summary>
        private static async Task HandleException(Exception thrownException)
        {
            string message = "An exception occured while opening the database file. If the issue persists, report this issue at http://project-site.example or by pressing the Report button below.";
            string messageTitle = "Exception";
            // Customize messages for certain exceptions
            if (thrownException is InvalidDataException)
            {
                message = "An InvalidDataException occured while opening the database file. If the issue persists, report this issue at http://project-site.example or by pressing the Report button below.";
            }
            else if (thrownException is System.Security.SecurityException)
            {
                message =
                    "A SecurityException occured while opening the database file. If the issue persists, report this issue at http://project-site.example or by pressing the Report button below.";
            }
            else if (thrownException is FormatException)
            {
                message =
                    "A FormatException occured while opening the database file. If the issue persists, report this issue at http://project-site.example or by pressing the Report button below.";
            }
            else if (thrownException is InvalidCompositeKeyException)
            {
                message =
                    "An InvalidCompositeKeyException occured while opening the database file. If the issue persists, report this issue at http://project-site.example or by pressing the Report button below.";
            }
            // This check comes after the type checks and is outside the else-if chain, so it wins
            // over any type-specific message. For example, an InvalidDataException carrying that
            // text gets the "Unable to open" title.
            if (thrownException.Message == "The file is corrupted.")
            {
                message =
                    "Unable to decrypt the database. The provided password might be incorrect. If you are sure the password is correct, report this issue at http://project-site.example or by pressing the Report button below.";
                messageTitle = "Unable to open";
            }
            MessageDialog dialog = new MessageDialog(message, messageTitle);
            dialog.Commands.Add(new UICommand("OK"));
            // Choosing Report awaits ReportException with the original exception; OK just closes
            // the dialog.
            dialog.Commands.Add(new UICommand("Report", async command =>
            {
                await ReportException(thrownException);
            }));
            await dialog.ShowAsync();
        }

        private static async Task ReportException(Exception ex)
        {
            await ErrorReporter.ReportException(ex);
        }

        void RemoveKeyfileAction()
        {
            // Clearing the stream is what drops the key file from the next unlock, because
            // OpenAction checks KeyfileStream for null. The stream is released first.
            if (KeyfileStream != null)
                KeyfileStream.Dispose();
            KeyfileStream = null;
            KeyfileName = string.Empty;
            KeyfilePath = string.Empty;
            IsRemoveKeyfileVisible = Visibility.Collapsed;
        }

        void ShowAboutAction()
        {
            Frame.Navigate(typeof(AboutPage));
        }

        /// <summary>
        /// Does nothing before the first unlock attempt, when no source exists yet. Otherwise it
        /// requests cancellation of the attempt in progress, which OpenAction checks once the
        /// worker finishes.
        /// </summary>
        void CancelAction()
        {
            if (cancellationSource != null)
                cancellationSource.Cancel();
        }
    }
}
