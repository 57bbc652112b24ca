using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Globalization;
using Windows.Phone.UI.Input;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
using WinKee.Common;
using WinKee.Dialogs;
using WinKee.Models;
using WinKee.Pages;
using UnhandledExceptionEventArgs = Windows.UI.Xaml.UnhandledExceptionEventArgs;

// The Blank Application template is documented at http://go.microsoft.com/fwlink/?LinkId=391641

namespace WinKee
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App
    {
        /// <summary>
        /// Allows one holder at a time, so a file-open activation and the resume PIN check do not
        /// run together on the shared root frame.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1,1);

        /// <summary>
        /// Initializes the singleton Application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
            this.Suspending += OnSuspending;
            this.Resuming += OnResuming;
            this.UnhandledException += App_OnUnhandledException;
            ContinuationManager = new ContinuationManager();
        }

        public static Frame RootFrame { get; private set; }

        public ContinuationManager ContinuationManager { get; private set; }

        /// <summary>
        /// Invoked when application is launched normally by the end user.  Other entry points
        /// will be used when the application is launched to open a specific file, to display
        /// search results, and so forth.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override async void OnLaunched(LaunchActivatedEventArgs e)
        {
            this.CreateRootFrame();
            // Saved state is restored only after the system terminated the suspended app. If the
            // app was running, its frame still holds live pages; a fresh start begins anew.
            if (e.PreviousExecutionState == ApplicationExecutionState.Terminated)
            {
                try
                {
                    await SuspensionManager.RestoreAsync();
                }
                catch (SuspensionManagerException)
                {
                    //Something went wrong restoring state.
                    //Assume there is no state and continue
                }
            }


            // Navigate to the start page only when restoring state did not already put a page in
            // the frame.
            if (RootFrame.Content == null)
            {
                RootFrame.Navigate(typeof(Pages.MainPage), e.Arguments);
            }

            // Types that the saved session state may hold.
            SuspensionManager.KnownTypes.Add(typeof(PasswordEntry));
            SuspensionManager.KnownTypes.Add(typeof(List<PasswordEntry>));
            
            Window.Current.Activate();
        }

        /// <summary>
        /// Invoked when the application is activated, for example when returning from a picker.
        /// </summary>
        /// <param name="e">Details about the activation request.</param>
        protected override async void OnActivated(IActivatedEventArgs e)
        {
            // The frame must exist before restoring, because the suspension manager restores into
            // the frames registered with it.
            this.CreateRootFrame();
            if (e.PreviousExecutionState == ApplicationExecutionState.Terminated)
            {
                try
                {
                    await SuspensionManager.RestoreAsync();
                }
                catch (SuspensionManagerException)
                {
                    //Something went wrong restoring state.
                    //Assume there is no state and continue
                }
            }

            // Check if this is a continuation
            var continuation = e as IContinuationActivatedEventArgs;
            // Only returns from pickers carry continuation data; other activations just bring the
            // window forward.
            if (continuation != null)
            {
                //Handle returning to the app after file selection
                ContinuationManager.Continue(continuation);
            }
            Window.Current.Activate();
        }

        protected override async void OnFileActivated(FileActivatedEventArgs e)
        {
            // Waiting without blocking lets a resume PIN dialog that holds the semaphore finish.
            await Semaphore.WaitAsync();
            try
            {
                // An activation with no files leaves the app as it is.
                if (e.Files.Count <= 0)
                {
                    return;
                }
                CreateRootFrame();
                // The first item can also be a folder, which does not cast to a file and is
                // ignored.
                var file = e.Files[0] as StorageFile;
                if (file == null)
                {
                    return;
                }
                using (var stream = file.OpenAsync(FileAccessMode.Read).AsTask().Result)
                using (var msInput = new MemoryStream())
                {
                    // The whole file is read into memory from the start of the stream. It has to
                    // be turned into text because the navigation parameter is a string.
                    stream.GetInputStreamAt(0).AsStreamForRead().CopyTo(msInput);
                    var base64 = Convert.ToBase64String(msInput.ToArray());
                    // The parameter has the form "name|base64", for example "db.kdbx|AAEC" for a
                    // three-byte file. Base64 never contains '|', so splitting on the last '|'
                    // keeps any '|' in the file name.
                    RootFrame.Navigate(typeof(Pages.MainPage), file.Name + '|' + base64);
                    Window.Current.Activate();
                }
            }
            finally
            {
                // Released in finally, so an early return or a failed read does not leave resume
                // waiting forever.
                Semaphore.Release();
            }
        }

        private void App_OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var dialog = new MessageDialog(string.Format("Unexpected exception: {0}",
                e.Exception.GetBaseException().Message), "Error");
            dialog.Commands.Add(new UICommand("OK"));
            dialog.Commands.Add(new UICommand("Report", async command => await ReportException(e.Exception)));
            dialog.ShowAsync();
            // Marking the exception as handled keeps the app running while the dialog offers to
            // report it.
            e.Handled = true;
        }

        private static async Task ReportException(Exception ex)
        {
            var v = Windows.ApplicationModel.Package.Current.Id.Version;
            var versionString = string.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);
            // Reports the innermost exception, the same one whose message the error dialog showed.
            ex = ex.GetBaseException();
            string message = string.Format(
                "WinKee Exception Report\nException type: {0}\nException message: {1}\nException stack trace: {2}\nAdditional details:\nApplication version: {3}",
                ex.GetType().Name, ex.Message, ex.StackTrace, versionString);

            var mail = new EmailMessage()
            {
                Subject = "WinKee Error Report",
                Body = message
            };
            mail.To.Add(new EmailRecipient("crash-reports@mail.example"));
            await EmailManager.ShowComposeNewEmailAsync(mail);
        }

        private void CreateRootFrame()
        {
            // Frame creation runs only once, because launch, activation and file activation can
            // all reach this method.
            if (RootFrame != null)
            {
                return;
            }

            // Create a Frame to act as the navigation context and navigate to the first page
            // Set the default language
            RootFrame = new Frame();
            // The frame is registered under a fixed key, so state saved under "AppFrame" is
            // restored into the same frame.
            SuspensionManager.RegisterFrame(RootFrame, "AppFrame");
            RootFrame.Language = ApplicationLanguages.Languages[0];
            Window.Current.Content = RootFrame;
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private async void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // The deferral keeps the app alive until saving finishes. Without it, the process may
            // be suspended partway through the save.
            var deferral = e.SuspendingOperation.GetDeferral();
            await SuspensionManager.SaveAsync();
            // Any pending picker continuation is marked stale at suspension, so it is not applied
            // to a later, unrelated activation.
            ContinuationManager.MarkAsStale();
            deferral.Complete();
        }

        private async void OnResuming(object sender, object e)
        {

            // Back handler registration
            if (RootFrame.CurrentSourcePageType == typeof(Pages.DatabasePage))
            {
                var page = RootFrame.Content as Pages.DatabasePage;
                if (page != null)
                {
                    // Removing the handler before adding it keeps the back button from being
                    // handled twice when the app resumes more than once.
                    HardwareButtons.BackPressed -= page.HardwareButtonsOnBackPressed;
                    HardwareButtons.BackPressed += page.HardwareButtonsOnBackPressed;
                }
            }

            // The short delay gives the resumed UI time to settle before the PIN dialog can be
            // shown.
            await Task.Delay(250);
            await Semaphore.WaitAsync();
            try
            {
                // No PIN is asked for on the start page, because no database is open there.
                if (RootFrame.CurrentSourcePageType == typeof(Pages.MainPage))
                {
                    return;
                }
                var pinKey = ApplicationData.Current.LocalSettings.Values[Definitions.PinSettingKey];
                // A missing setting counts as disabled, the same as false.
                if (pinKey == null || !(bool)pinKey)
                {
                    return;
                }
                var dialog = new PINDialog();
                var result = await dialog.ShowAsync();
                if (result != ContentDialogResult.Primary)
                {
                    // Any result other than the primary button, including dismissing the dialog,
                    // closes the app.
                    Exit();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }
    }
}
