/*
 * Lets the user unlock a KeePass 2.x database: pick a database and an optional key file, enter a
 * password, see an estimated unlock time, then decrypt. File pickers suspend the page, and their
 * results return through ContinueFileOpenPicker, keyed by an "Operation" value that
 * SelectDatabaseAction or AddKeyfileAction sets. A chosen or resumed database goes into
 * FileStream, and OpenDatabaseStream reads its header to estimate the unlock time. OpenAction then
 * decrypts on a background thread under a cancellation token and navigates to DatabasePage with
 * the serialized group tree. FileStream, KeyfileStream and cancellationSource are shared between
 * these steps, and the Visibility properties drive which buttons the page shows.
 */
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
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using WinKee.Common;
using WinKee.Models;
using WinKeeLib.Keys;

namespace WinKee.Pages
{
    public sealed partial class MainPage : INotifyPropertyChanged, IFileOpenPickerContinuable
    {
        /// <summary>
        /// Rounds per benchmark run in OpenDatabaseStream, and the divisor that scales the header's
        /// round count against the measured time.
        /// </summary>
        private const long KeyBenchmarkRounds = 10000;
        private readonly NavigationHelper navigationHelper;
        private bool displayPassword;
        private string fileName;
        private string filePath;
        private BitmapImage imageSource;
        private string password;
        private string keyfileName;
        private string keyfilePath;
        private IRandomAccessStream keyfileStream;
        private IRandomAccessStream fileStream;
        /// <summary>
        /// Replaced with a new source on each unlock attempt, and stays null until the first one,
        /// which is why CancelAction checks it for null.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        private bool isDecrypting;
        private Visibility isPickFileVisible;
        private Visibility isAddKeyfileVisible;
        private Visibility isRemoveKeyfileVisible;
        private Visibility isUnlockVisible;
        private Visibility isCancelVisible;
        private long keyTransformationRounds;
        private double estimatedOpeningTime;
        /// <summary>
        /// Stays null unless the most-recently-used setting is on, because only the constructor
        /// assigns it.
        /// </summary>
        private List<Tuple<string, string>> recentFiles;

        /// <summary>
        /// Wires each command to its private action, loads the recent files list when enabled, and
        /// hooks the page lifecycle and the hardware back button.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            navigationHelper = new NavigationHelper(this);

            SelectDatabaseCommand = new RelayCommand(SelectDatabaseAction);
            AddKeyfileCommand = new RelayCommand(AddKeyfileAction);
            RemoveKeyfileCommand = new RelayCommand(RemoveKeyfileAction);
            OpenCommand = new RelayCommand(OpenAction);
            CancelCommand = new RelayCommand(CancelAction);
            ShowAboutCommand = new RelayCommand(ShowAboutAction);

            // Item1 is the token of the recently used file, Item2 the name stored with it.
            if (ApplicationData.Current.LocalSettings.ReadSetting(Definitions.UseMRUSettingKey, false))
                RecentFiles = StorageApplicationPermissions.MostRecentlyUsedList.Entries.Select(en => Tuple.Create(en.Token, en.Metadata)).ToList();

            // OnLoaded picks the starting visual state depending on whether a database stream is
            // already open.
            Loaded += OnLoaded;
            // The handler is removed when another page replaces this one, so the back button
            // there does not close the app.
            HardwareButtons.BackPressed += HardwareButtonsOnBackPressed;
            Unloaded += (sender, e) => HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
        }

        public List<Tuple<string, string>> RecentFiles
        {
            get { return recentFiles; }
            private set
            {
                recentFiles = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Switches between the plain-text and masked password controls through visual states;
        /// OpenAction reads the password from whichever control matches this flag.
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

        public NavigationHelper NavigationHelper => navigationHelper;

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
            get { return keyfileName; }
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
            get { return isDecrypting; }
            set
            {
                isDecrypting = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsPickFileVisible
        {
            get { return isPickFileVisible; }
            set
            {
                isPickFileVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsAddKeyfileVisible
        {
            get { return isAddKeyfileVisible; }
            set
            {
                isAddKeyfileVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsRemoveKeyfileVisible
        {
            get { return isRemoveKeyfileVisible; }
            set
            {
                isRemoveKeyfileVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsUnlockVisible
        {
            get { return isUnlockVisible; }
            set
            {
                isUnlockVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsCancelVisible
        {
            get { return isCancelVisible; }
            set
            {
                isCancelVisible = value;
                OnPropertyChanged();
            }
        }

        public long KeyTransformationRounds
        {
            get { return keyTransformationRounds; }
            set
            {
                keyTransformationRounds = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Runs when a picker started by this page returns. A cancelled pick gives no files and
        /// does nothing, only the first file is used, and an unrecognised Operation value is
        /// ignored.
        /// </summary>
        public async void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs args)
        {
            if (args.Files.Count > 0)
            {
                string operation = args.ContinuationData["Operation"] as string;
                switch (operation)
                {
                    case "SelectDB":
                        await ProcessDatabaseSelection(args.Files[0]);
                        break;
                    case "AddKeyfiles":
                        KeyfileName = args.Files[0].Name;
                        KeyfilePath = args.Files[0].Path;
                        // The key file stream stays open for later unlock attempts; OpenAction
                        // seeks it back to 0 before each use. A key file picked before is released.
                        if (KeyfileStream != null)
                            KeyfileStream.Dispose();
                        KeyfileStream = await args.Files[0].OpenAsync(FileAccessMode.Read);
                        IsRemoveKeyfileVisible = Visibility.Visible;
                        break;
                }
            }
        }


        /// <summary>
        /// A null file is ignored. The file's name is stored as the recent-list metadata, which the
        /// constructor later reads back as Item2.
        /// </summary>
        private async Task ProcessDatabaseSelection(StorageFile file)
        {
            if (file != null)
            {
                VisualStateManager.GoToState(this, "FileOpenStatePass", true);
                if (ApplicationData.Current.LocalSettings.ReadSetting(Definitions.UseMRUSettingKey, false))
                    StorageApplicationPermissions.MostRecentlyUsedList.Add(file, file.Name);
                IsAddKeyfileVisible = Visibility.Visible;
                SelectedFilePath = file.Path;
                SelectedFileName = file.Name;

                // The previous database stream is released before a new one replaces it, so
                // re-picking does not leave the earlier file open.
                if (FileStream != null)
                {
                    FileStream.Dispose();
                    FileStream = null;
                }
                FileStream = await file.OpenAsync(FileAccessMode.Read);
                // Reset first so that, if the header cannot be read, the page shows 0 rather than
                // the estimate for the previous file.
                EstimatedOpeningTime = 0;

                OpenDatabaseStream();
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. It times the key transformation locally, reads the
        /// number of rounds from the database header, and publishes an estimated unlock time. It
        /// then focuses the password control and shows the Unlock button, whether or not the header
        /// could be read.
        /// </summary>
        private void OpenDatabaseStream()
        {
            // Key transform benchmark
            var keyBenchmarkStopwatch = new Stopwatch();
            // The stopwatch is started and stopped around each run without a reset, so
            // Elapsed sums all ten runs and is divided by 10 later to get the average per
            // KeyBenchmarkRounds.
            for (var i = 0; i < 10; i++)
            {
                keyBenchmarkStopwatch.Start();
                // Uses fixed 32-byte buffers and CancellationToken.None; only the elapsed time
                // matters, and the benchmark cannot be cancelled.
                WinKeeLib.Keys.CompositeKey.TransformKeyManaged(new byte[32], new byte[32], KeyBenchmarkRounds, CancellationToken.None);
                keyBenchmarkStopwatch.Stop();
            }

            try
            {
                var db = new PwDatabase();
                // Reads only the header, from position 0 of a fresh input stream, so the estimate
                // does not depend on where FileStream was left.
                db.ReadHeader(FileStream.GetInputStreamAt(0).AsStreamForRead());
                KeyTransformationRounds = (long)db.KeyEncryptionRounds;

                // Worked example: a header with 60000 rounds gives 60000 / 10000 = 6, and an
                // average of 500000 ticks per 10000 rounds gives 3000000 ticks, so 0.3 seconds.
                // The rounds ratio is divided as a double, so fewer rounds than KeyBenchmarkRounds
                // give a fraction of the benchmark time rather than zero.
                var totalSeconds = new TimeSpan((long)((double)KeyTransformationRounds / KeyBenchmarkRounds * (keyBenchmarkStopwatch.Elapsed.Ticks / 10))).TotalSeconds;
                // Adds a 10% margin and rounds to two decimals: 0.3 seconds becomes 0.3 + 0.03 =
                // 0.33.
                EstimatedOpeningTime = Math.Round(totalSeconds + totalSeconds/10, 2);
            }
            catch (Exception e)
            {
                // The error dialog is queued on the dispatcher and not awaited, so the finally
                // block still runs at once. It uses the same message mapping as a failed unlock.
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    async () => await HandleException(e));
            }
            finally
            {
                // Focuses whichever password control is currently shown, as selected by
                // DisplayPassword.
                if (DisplayPassword)
                    PasswordTextBox.Focus(FocusState.Programmatic);
                else
                    PasswordBox.Focus(FocusState.Programmatic);

                IsUnlockVisible = Visibility.Visible;
            }
        }

        public double EstimatedOpeningTime
        {
            get { return estimatedOpeningTime; }
            set
            {
                estimatedOpeningTime = value;
                OnPropertyChanged();
            }
        }

        public ICommand AddDBExtensionCommand { get; private set; }
        public ICommand AddKFExtensionCommand { get; private set; }


        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedFrom(e);
        }

        /// <summary>
        /// With a non-empty string parameter, the page writes the database carried in it to a
        /// temporary file and goes straight to password entry. Otherwise it resets to the picking
        /// state. In both cases the back stack is cleared afterwards.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            IsPickFileVisible = Visibility.Visible;

            // If we've been resumed, we should also be resumed with a parameter
            // which contains the file and keyfile that we were working on. Change
            // the page state to indicate that we're expecting a password.
            var parameter = e.Parameter as string;
            if (!string.IsNullOrEmpty(parameter))
            {
                // Get the two file parameters, split at the last '|' as App writes them
                var separatorIndex = parameter.LastIndexOf('|');
                // Item 0 is the display name and item 1 is the Base64 file content. Base64 text
                // never contains '|', so splitting at the last '|' leaves any '|' inside the name
                // intact.
                var parameters = new[] { parameter.Substring(0, separatorIndex), parameter.Substring(separatorIndex + 1) };
                IsAddKeyfileVisible = Visibility.Visible;
                IsUnlockVisible = Visibility.Visible;

                // Dump the file in the temporary folder and ask for unlock
                var tempFile = ApplicationData.Current.TemporaryFolder.CreateFileAsync("temporary.kdbx", CreationCollisionOption.ReplaceExisting).AsTask().Result;
                FileIO.WriteBytesAsync(tempFile, Convert.FromBase64String(parameters[1])).AsTask().Wait();
                SelectedFilePath = "<temporary path>";
                SelectedFileName = parameters[0];
                FileStream = tempFile.OpenAsync(FileAccessMode.Read).AsTask().Result;

                DisplayPassword = false;
                Password = string.Empty;
                OpenDatabaseStream();
            }
            else
            {
                // A null FileStream makes OnLoaded show the picker state and makes OpenAction ask
                // for a file first.
                FileStream = null;
                IsAddKeyfileVisible = Visibility.Collapsed;
                IsUnlockVisible = Visibility.Collapsed;
                DisplayPassword = false;
                Password = string.Empty;
            }

            IsRemoveKeyfileVisible = Visibility.Collapsed;
            IsCancelVisible = Visibility.Collapsed;

            // Leaves this page as the only entry, consistent with the back button handler that
            // exits the app instead of navigating back.
            Frame.BackStack.Clear();
            navigationHelper.OnNavigatedTo(e);
        }



        /// <summary>
        /// Starts a picker that accepts any file type. The result comes back later through
        /// ContinueFileOpenPicker, tagged "SelectDB". If the picker throws, a dialog is shown and
        /// the app exits once the dialog is closed.
        /// </summary>
        private static void SelectDatabaseAction()
        {
            var filePicker = new FileOpenPicker();
            filePicker.FileTypeFilter.Add("*");

            try
            {
                filePicker.ContinuationData["Operation"] = "SelectDB";
                (Application.Current as App).ContinuationManager.MarkAsStale();
                filePicker.PickSingleFileAndContinue();
            }
            catch (Exception)
            {
                var messageDialog = new MessageDialog("Exception while trying to open the file picker. Please restart the application.", "File picker exception");
                messageDialog.Commands.Add(new UICommand("OK"));
                messageDialog.ShowAsync().AsTask().ContinueWith(result =>
                {
                    Application.Current.Exit();
                });
            }
        }

        /// <summary>
        /// Same flow as SelectDatabaseAction, except that the continuation is tagged "AddKeyfiles"
        /// so the result is stored as the key file.
        /// </summary>
        private static void AddKeyfileAction()
        {
            var filePicker = new FileOpenPicker();
            filePicker.FileTypeFilter.Add("*");

            try
            {
                filePicker.ContinuationData["Operation"] = "AddKeyfiles";
                (Application.Current as App).ContinuationManager.MarkAsStale();
                filePicker.PickSingleFileAndContinue();
            }
            catch (Exception)
            {
                var messageDialog = new MessageDialog("Exception while trying to open the file picker. Please restart the application.", "File picker exception");
                messageDialog.Commands.Add(new UICommand("OK"));
                messageDialog.ShowAsync().AsTask().ContinueWith(result =>
                {
                    Application.Current.Exit();
                });
            }
        }
        /// <summary>
        /// Marks the press as handled so no default back navigation happens, then exits the app.
        /// </summary>
        private void HardwareButtonsOnBackPressed(object sender, BackPressedEventArgs backPressedEventArgs)
        {
            backPressedEventArgs.Handled = true;
            Application.Current.Exit();
        }

        /// <summary>
        /// When a stream is already open, as after a resume in OnNavigatedTo, the page starts in
        /// password entry; otherwise it starts in the picker state.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (FileStream != null)
            {
                VisualStateManager.GoToState(this, "FileOpenStatePass", true);
                PasswordBox.Focus(FocusState.Programmatic);
            }
            else
                VisualStateManager.GoToState(this, "PickerState", true);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Copying the event to a local
        /// means a handler removed between the check and the call is not a problem.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Special handling of the enter key context.
        /// </summary>
        private void PasswordBox_OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // On Enter, move directly to attempting to unlock the file
            if (e.Key == VirtualKey.Enter)
                OpenCommand.Execute(null);
        }

        /// <summary>
        /// Validates the input, disables the UI, decrypts on a worker thread, then restores the UI.
        /// Afterwards it shows an error, stays on the page after a cancel, or navigates on success.
        /// The password or a key file must be present; either one alone is enough.
        /// </summary>
        private async void OpenAction()
        {
            // If there's no file opened or selected, prompt the user
            if (FileStream == null)
            {
                var pickFileAlert = new MessageDialog("You must pick a file to open first.", "Pick a file");
                pickFileAlert.Commands.Add(new UICommand("OK"));
                await pickFileAlert.ShowAsync();
                return;
            }

            // If there's no password specified and no keyfile either, show an error dialog
            if (string.IsNullOrEmpty(PasswordBox.Password) && KeyfileStream == null)
            {
                var keyfileAlert = new MessageDialog("You must specify a password or choose a key file.") { Title = "Password required" };
                keyfileAlert.Commands.Add(new UICommand("OK"));
                await keyfileAlert.ShowAsync();
            }
            else
            {
                // Disable the UI while opening
                VisualStateManager.GoToState(this, "DecryptingState", true);

                IsPickFileVisible = Visibility.Collapsed;
                IsAddKeyfileVisible = Visibility.Collapsed;
                IsUnlockVisible = Visibility.Collapsed;
                IsRemoveKeyfileVisible = Visibility.Collapsed;
                IsCancelVisible = Visibility.Visible;
                cancellationSource = new CancellationTokenSource();

                // Display a status bar
                var statusBar = StatusBar.GetForCurrentView();
                // A null ProgressValue makes the status bar indicator indeterminate, since the
                // decryption reports no progress.
                statusBar.ProgressIndicator.ProgressValue = null;
                await statusBar.ShowAsync();
                await statusBar.ProgressIndicator.ShowAsync();

                // Read and convert security options
                var pass = DisplayPassword ? PasswordTextBox.Text : PasswordBox.Password;
                // Written by the worker thread and read only after the awaited task finishes, so
                // the UI thread sees the final values.
                PasswordGroup rootGroup = null;
                Exception thrownException = null;
                IsDecrypting = true;

                // Perform decryption on a separate thread
                await Task.Run(() =>
                {
                    try
                    {
                        // Only the parts that were supplied are added: a non-empty password, a
                        // chosen key file, or both.
                        var composite = new WinKeeLib.Keys.CompositeKey();
                        if (!string.IsNullOrEmpty(pass))
                            composite.AddUserKey(new KcpPassword(pass));
                        if (KeyfileStream != null)
                        {
                            // The key file stream is kept open between attempts, so it is rewound
                            // here; otherwise a second attempt would read from where the first one
                            // stopped.
                            KeyfileStream.Seek(0);
                            composite.AddUserKey(new KcpKeyFile(KeyfileStream.AsStreamForRead()));
                        }
                        var db = new PwDatabase();
                        // The database is also read from position 0, so retries start from the
                        // beginning. The token lets CancelAction abort the open while it is in
                        // progress.
                        db.Open(FileStream.GetInputStreamAt(0).AsStreamForRead(), composite, null, cancellationSource.Token);
                        // The group tree is converted on the worker thread as well, so the UI
                        // thread only receives the finished PasswordGroup.
                        rootGroup = ParseGroup(db.RootGroup, db.RecycleBinEnabled, db.RecycleBinUuid);
                    }
                    catch (OperationCanceledException)
                    {
                        // Do nothing
                    }
                    catch (Exception e)
                    {
                        // The exception is stored rather than shown here, because the dialog is
                        // displayed after the task returns to the UI thread.
                        thrownException = e;
                    }
                });

                // From here the UI is restored whatever the outcome, and the password display is
                // reset to masked.
                DisplayPasswordCheckBox.IsChecked = false;
                VisualStateManager.GoToState(this, "FileOpenStatePass", true);
                await statusBar.HideAsync();
                await statusBar.ProgressIndicator.HideAsync();
                IsDecrypting = false;

                IsPickFileVisible = Visibility.Visible;
                IsAddKeyfileVisible = Visibility.Visible;
                IsUnlockVisible = Visibility.Visible;
                // The Remove button reappears only while a key file is still attached.
                IsRemoveKeyfileVisible = (keyfileStream != null) ? Visibility.Visible : Visibility.Collapsed;
                IsCancelVisible = Visibility.Collapsed;

                // Three outcomes: a stored exception shows an error dialog; a requested cancel
                // leaves the user on the page; otherwise the page navigates. If Cancel is pressed
                // after Open has already finished, IsCancellationRequested is still true, so that
                // result is discarded too.
                if (thrownException != null)
                    await HandleException(thrownException);
                else if (!cancellationSource.IsCancellationRequested)
                {
                    // Removed before navigating, so the next page's back button does not exit the
                    // app; removing a handler that is no longer attached has no effect.
                    HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
                    FileStream.Dispose();
                    FileStream = null;

                    // The database stream was disposed above, so only the serialized group tree is
                    // passed on to DatabasePage.
                    Frame.Navigate(typeof(DatabasePage), Serialization.Serialize(rootGroup));
                }
            }
        }

        /// <summary>
        /// Builds the PasswordGroup tree recursively. When the recycle bin is enabled, its group is
        /// dropped at every depth, and child groups are sorted by name. Example: children "Work",
        /// "Recycle Bin" and "Bank" with the bin enabled give "Bank", "Work".
        /// </summary>
        private static PasswordGroup ParseGroup(PwGroup group, bool recycleBinEnabled, PwUuid recycleBinUuid)
        {
            return new PasswordGroup(group)
            {
                Groups = group.Groups
                    .Where(g => !recycleBinEnabled || !g.Uuid.Equals(recycleBinUuid))
                    .Select(g => ParseGroup(g, recycleBinEnabled, recycleBinUuid))
                    .OrderBy(g => g.GroupName)
                    .ToList()
            };
        }

        /// <summary>
        /// Picks the message by exception type. A FormatException whose message mentions the
        /// invalid signature means the file is not a KeePass file, and any other FormatException
        /// means it is corrupted. InvalidCompositeKeyException means the wrong credentials,
        /// OldFormatException means a 1.x file, and anything else gets the generic text. The Report
        /// button passes the exception to ReportException.
        /// </summary>
        private static async Task HandleException(Exception thrownException)
        {
            // Display an error message according to the error
            var errorMessage = "An exception occured while opening the database file. " +
                               "If the issue persists, report this issue at http://support.example " +
                               "or by pressing the Report button below.";
            var errorTitle = "Exception";
            if (thrownException is FormatException)
            {
                if (thrownException.Message.Contains("The file signature is invalid."))
                    errorMessage = "This file does not appear to be a KeePass database. Please make sure you are " +
                                   "opening a valid KeePass 2.x database and try again.";
                else // The database seems to be outdated
                    errorMessage = "The database file seems to be corrupted. Make sure the specified file is a valid " +
                                   "KeePass database. If the issue persists, report this issue at http://support.example " +
                                   "or by pressing the Report button below.";
                errorTitle = "Unable to decrypt";
				}
				else if (thrownException is WinKeeLib.Keys.InvalidCompositeKeyException)
				{
					errorMessage = "The password and/or key file do not match the database. Make sure you are using the right " +
					               "credentials for you file. If the issue persists, report this issue at http://support.example " +
					               "or by pressing the Report button below.";
					errorTitle = "Unable to decrypt";
				}
				else if (thrownException is OldFormatException)
				{
					errorMessage = "You are attempting to decrypt a KeePass 1.x database. WinKee " +
					               "only supports KeePass 2.x databases. Upgrade your database and try again.";
					errorTitle = "Old database format";
            }
            var exceptionDialog = new MessageDialog(errorMessage, errorTitle);

            // Add commands to the dialog
            exceptionDialog.Commands.Add(new UICommand("OK"));
            exceptionDialog.Commands.Add(new UICommand("Report", async command =>
            {
                await ReportException(thrownException);
            }));

            // Show the message dialog
            await exceptionDialog.ShowAsync();
        }

        /// <summary>
        /// Passes the exception to ErrorReporter, which does the actual reporting.
        /// </summary>
        private static async Task ReportException(Exception ex)
        {
            await ErrorReporter.ReportException(ex);
        }

        /// <summary>
        /// The key file stream is released before the reference is dropped.
        /// </summary>
        private void RemoveKeyfileAction()
        {
            if (KeyfileStream != null)
                KeyfileStream.Dispose();
            // With the stream null, OpenAction requires a password again and leaves the key file
            // out of the composite key.
            KeyfileStream = null;
            KeyfileName = string.Empty;
            KeyfilePath = string.Empty;
            IsRemoveKeyfileVisible = Visibility.Collapsed;
        }

        private void ShowAboutAction()
        {
            Frame.Navigate(typeof (AboutPage));
        }

        /// <summary>
        /// Before the first unlock attempt the source is null and nothing happens. During an
        /// attempt, cancelling stops the open through its token and also blocks navigation
        /// afterwards.
        /// </summary>
        private void CancelAction()
        {
            if (cancellationSource != null)
                cancellationSource.Cancel();
        }

        private async void RecentFiles_OnItemClick(object sender, ItemClickEventArgs e)
        {
            // Item1 is the token used to fetch the file back from the recent list. Selecting it
            // runs the same path as a freshly picked database, including adding it to the list
            // again.
            var selectedItem = e.ClickedItem as Tuple<string, string>;
            if (selectedItem != null)
            {
                var file = await StorageApplicationPermissions.MostRecentlyUsedList.GetFileAsync(selectedItem.Item1);
                await ProcessDatabaseSelection(file);
            }
        }
    }
}
