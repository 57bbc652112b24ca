// What the app does, each run as the program runs: the app on the text phone, driven by its commands.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace WinKee.Tests
{
    /// <summary>
    /// Each test drives the app in a child process; a new app data folder isolates the test, while
    /// reusing one folder carries saved settings and state into the next run.
    /// </summary>
    public class StartPageTests
    {
        [Fact]
        public void StartShowsPickerAndRecentFiles()
        {
            string appData = Phone.NewAppData();
            // The recent-files setting is turned on only after the first unlock, so demo.kdbx is
            // recorded by the second pick and not before.
            Phone phone = Phone.Run(appData, Phone.Unlock, "tap settings", "tap UseMRUToggleSwitch", "back",
                "tap switch database", "tap Yes", "tap OpenFile", "pick Data/demo.kdbx");
            // First is the screen before any command; on a fresh folder it offers only OpenFile,
            // with no password box and no recent file.
            Assert.Contains("app bar: OpenFile | about", phone.First);
            Assert.DoesNotContain("PasswordBox", phone.First);
            Assert.DoesNotContain("- demo.kdbx", phone.First);
            // A run with no commands returns just its start screen, which now lists the file
            // recorded by the previous run on the same folder.
            Assert.Contains("  WinKee\n  - demo.kdbx\n", Phone.Run(appData).First);
        }

        [Fact]
        public void PickShowsFileAndOffersUnlock()
        {
            string screen = Phone.Run(Phone.NewAppData(), "tap OpenFile", "pick Data/slow.kdbx").After("pick Data/slow.kdbx");
            string path = Path.Combine(AppContext.BaseDirectory, "Data", "slow.kdbx");
            // The lines expected are name, full path, 68719476736 (the 1 << 36 rounds of
            // slow.kdbx's header), a number starting with a nonzero digit, and an empty password
            // box.
            Assert.Matches("  slow.kdbx\n  " + Regex.Escape(path) + "\n  68719476736\n  [1-9][0-9.]*\n  \\[PasswordBox: \\]\n", screen);
            Assert.Contains("app bar: OpenFile, Add, Accept | about", screen);
        }

        [Fact]
        public void KeyFileAddedAndRemoved()
        {
            // The key file is added and removed, so the first unlock uses the password alone and
            // fails; it is then added back for the second unlock, and the key-only file is opened
            // with the key file alone.
            Phone phone = Phone.Run(Phone.NewAppData(), "tap OpenFile", "pick Data/keyfile.kdbx", "tap Add", "pick Data/keyfile.key",
                "tap Remove", "type PasswordBox demo", "tap Accept", "wait", "tap OK", "tap Add", "pick Data/keyfile.key", "tap Accept", "wait",
                "tap switch database", "tap Yes", "tap OpenFile", "pick Data/keyonly.kdbx", "tap Add", "pick Data/keyfile.key", "tap Accept", "wait");
            // nth 1 selects the first pick of keyfile.key, before Remove is tapped.
            Assert.Contains("  keyfile.key\n", phone.After("pick Data/keyfile.key", 1));
            Assert.Contains("app bar: OpenFile, Add, Remove, Accept | about", phone.After("pick Data/keyfile.key", 1));
            Assert.DoesNotContain("keyfile.key", phone.After("tap Remove"));
            // The first wait follows the failed unlock, the second opens keyfile.kdbx, and the
            // last opens keyonly.kdbx.
            Assert.Contains("== dialog: Unable to decrypt ==", phone.After("wait", 1));
            Assert.Contains("== WinKee.Pages.DatabasePage ==\n  [SearchBox: ]\n  # K\n  - Keyed\n", phone.After("wait", 2));
            // With the app bar right after the search box, the key-only database shows no entries.
            Assert.StartsWith("== WinKee.Pages.DatabasePage ==\n  [SearchBox: ]\napp bar:", phone.After("wait"));
        }

        [Fact]
        public void UnlockErrorsHaveTheirMessagesAndReport()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), "tap OpenFile", "pick Data/demo.kdbx", "tap Accept", "tap OK",
                "type PasswordBox wrong", "tap Accept", "wait", "tap OK", "tap OpenFile", "pick Data/notadb.txt", "tap Report",
                "tap OpenFile", "pick Data/old.kdb");
            // With neither password nor key file, Accept shows this dialog at once, with no wait.
            Assert.Contains("== dialog: Password required ==\n  You must specify a password or choose a key file.", phone.After("tap Accept", 1));
            Assert.Contains("== dialog: Unable to decrypt ==\n  The password and/or key file do not match", phone.After("wait"));
            // These dialogs appear right after the pick, so the file is checked when chosen,
            // before any password is used.
            Assert.Contains("== dialog: Unable to decrypt ==\n  This file does not appear to be a KeePass database.", phone.After("pick Data/notadb.txt"));
            Assert.Contains("== e-mail ==", phone.After("tap Report"));
            // The report carries the same exception type and message that KdbxTests expects
            // straight from KeePassLib.
            Assert.Contains("Exception type: FormatException\n  Exception message: The file signature is invalid.", phone.After("tap Report"));
            Assert.Contains("== dialog: Old database format ==", phone.After("pick Data/old.kdb"));
        }

        [Fact]
        public void ShowPasswordSwapsTheBoxes()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), "tap OpenFile", "pick Data/demo.kdbx", "type PasswordBox wrong",
                "tap DisplayPasswordCheckBox", "type PasswordTextBox demo", "tap Accept", "wait");
            // Ticking the check box moves the typed text into a visible text box and removes the
            // hidden one.
            Assert.Contains("  [PasswordTextBox: wrong]\n  [x] DisplayPasswordCheckBox\n", phone.After("tap DisplayPasswordCheckBox"));
            Assert.DoesNotContain("[PasswordBox", phone.After("tap DisplayPasswordCheckBox"));
            // The unlock succeeds only if the text box holds just demo, so typing replaces what
            // the swap carried over.
            Assert.Contains("== WinKee.Pages.DatabasePage ==", phone.After("wait"));
        }

        [Fact]
        public void UnlockCanBeCancelled()
        {
            // The 1 << 36 rounds of slow.kdbx keep the unlock running, so Cancel is tapped while
            // the unlock is still in progress.
            Phone phone = Phone.Run(Phone.NewAppData(), "tap OpenFile", "pick Data/slow.kdbx", "type PasswordBox demo",
                "tap Accept", "tap Cancel", "wait");
            Assert.EndsWith("app bar: Cancel | about\n(progress indicator)\n", phone.After("tap Accept"));
            Assert.StartsWith("== WinKee.Pages.MainPage ==", phone.After("wait"));
            // After cancelling, the app stays on the start page with the file still chosen and can
            // be unlocked again.
            Assert.EndsWith("app bar: OpenFile, Add, Accept | about\n", phone.After("wait"));
        }

        [Fact]
        public void RecentFileOpensByTap()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap settings", "tap UseMRUToggleSwitch", "back",
                "tap switch database", "tap Yes", Phone.Unlock, "tap switch database", "tap Yes",
                "tap demo.kdbx", "type PasswordBox demo", "tap Accept", "wait");
            Assert.Contains("  WinKee\n  demo.kdbx\n", phone.After("tap demo.kdbx"));
            Assert.Contains("app bar: OpenFile, Add, Accept | about", phone.After("tap demo.kdbx"));
            Assert.Contains("== WinKee.Pages.DatabasePage ==", phone.After("wait"));
        }

        [Fact]
        public void FileOpenedFromAnotherApp()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), "open Data/demo.kdbx", "type PasswordBox demo", "tap Accept", "wait");
            // A file handed over by another app shows a placeholder where a picked file shows its
            // full path.
            Assert.Matches("  demo.kdbx\n  <temporary path>\n  6000\n  [0-9.]+\n  \\[PasswordBox: \\]\n", phone.After("open Data/demo.kdbx"));
            Assert.Contains("== WinKee.Pages.DatabasePage ==", phone.After("wait"));
        }
    }

    public class DatabasePageTests
    {
        [Fact]
        public void UnlockListsEntriesByLetter()
        {
            // Pressing enter in the password box unlocks just as Accept does.
            Phone phone = Phone.Run(Phone.NewAppData(), "tap OpenFile", "pick Data/demo.kdbx", "type PasswordBox demo", "enter PasswordBox", "wait");
            // Entries from every group except the recycle bin are listed, ordered without regard
            // to case and headed by their first letter; the untitled entry comes first, under an
            // empty heading.
            Assert.Equal("== WinKee.Pages.DatabasePage ==\n  [SearchBox: ]\n  # \n  - (no title)\n  # B\n  - bank\n  # M\n  - Mail\n"
                + "  # S\n  - Server\n  # V\n  - Vault\n  # Z\n  - Zeta\napp bar: folders, clear, lock | switch database, settings, about\n",
                phone.After("wait"));
        }

        [Fact]
        public void SearchClearAndJumpList()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "type SearchBox BOB", "type SearchBox zet", "tap clear", "tap B", "tap Z");
            // BOB is not in bank's title, so this match comes from another field, and matching
            // ignores case.
            Assert.Contains("  [SearchBox: BOB]\n  # B\n  - bank\napp bar", phone.After("type SearchBox BOB"));
            Assert.Contains("  [SearchBox: zet]\n  # Z\n  - Zeta\napp bar", phone.After("type SearchBox zet"));
            // Clearing the search brings back the same screen as right after the unlock.
            Assert.Equal(phone.After("wait"), phone.After("tap clear"));
            // Tapping a letter heading opens a jump list of all the headings, with the empty one
            // first.
            Assert.Contains("  (jump list)\n  - \n  - B\n  - M\n  - S\n  - V\n  - Z\n", phone.After("tap B"));
            // Jumping to Z leaves the search box empty and prints the list from the Z heading on.
            Assert.Contains("  [SearchBox: ]\n  # Z\n  - Zeta\napp bar", phone.After("tap Z"));
        }

        [Fact]
        public void FolderViewBrowsesAndIsRemembered()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap folders", "tap Work", "tap Deep", "back",
                "tap switch database", "tap Yes", Phone.Unlock);
            // The folder view lists subgroups before entries and leaves out the recycle bin, and
            // its app bar offers list to go back.
            Assert.Contains("  /\n  - Work\n  - (no title)\n  - bank\n  - Mail\n  - Zeta\napp bar: list,", phone.After("tap folders"));
            Assert.Contains("  /Work/Deep\n  - Vault\n", phone.After("tap Deep"));
            // Back goes up one folder instead of leaving the page.
            Assert.Contains("  /Work\n  - Deep\n  - Server\n", phone.After("back"));
            // After the database is opened again, the folder view comes back, but at the root
            // rather than in the folder last shown.
            Assert.Contains("  /\n  - Work\n", phone.After("wait"));
        }

        [Fact]
        public void EntryDetailsCopyAndWarning()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap Mail", "tap copy user name", "tap copy password", "tap security warning");
            // The password is shown in plain text, rated Weak with six of ten bar cells filled.
            Assert.Contains("== WinKee.Pages.EntryDetails ==\n  Mail\n  user name\n  [UsernameTextBox: alice]\n  password\n"
                + "  [PasswordTextBox: s3cret-Mail!]\n  url\n  https://mail.example/\n  strength\n  Weak\n  [######....]\n  [ ] expires\n",
                phone.After("tap Mail"));
            Assert.Contains("  path\n  Demo\n", phone.After("tap Mail"));
            // Copy selects the whole field in its text box.
            Assert.Contains("[UsernameTextBox: alice] (selected)", phone.After("tap copy user name"));
            Assert.Contains("[PasswordTextBox: s3cret-Mail!] (selected)", phone.After("tap copy password"));
            Assert.Contains("== dialog ==\n  While an entry is open, the phone keeps a picture", phone.After("tap security warning"));
        }

        [Fact]
        public void SwitchAsksAndLockCloses()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap switch database", "tap No", "tap switch database", "tap Yes",
                Phone.Unlock, "tap lock");
            Assert.Contains("== dialog: Switch databases ==", phone.After("tap switch database"));
            Assert.StartsWith("== WinKee.Pages.DatabasePage ==", phone.After("tap No"));
            Assert.DoesNotContain("dialog", phone.After("tap No"));
            // After switching, the start page offers only OpenFile.
            Assert.Equal("== WinKee.Pages.MainPage ==\n  WinKee\n  0\n  0\napp bar: OpenFile | about\n", phone.After("tap Yes"));
            // Lock closes the app instead of going back to the start page.
            Assert.Equal("(Application.Exit: the app closed)\n", phone.After("tap lock"));
        }

        [Fact]
        public void AboutShowsVersion()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), "tap about");
            Assert.Contains("== WinKee.Pages.AboutPage ==\n  WinKee\n  version\n  1.0.0.0\n", phone.After("tap about"));
        }
    }

    public class SettingsAndLifecycleTests
    {
        /// <summary>
        /// Run joins commands with newlines, so this one string counts as six commands; Unlock is
        /// expanded in the same way.
        /// </summary>
        private const string SetPin = "tap settings\ntap RequiresPinToggleSwitch\ntype pin 1234\ntype pinReentry 1234\ntap ok\nback";

        [Fact]
        public void SettingsPinOnMismatchAndOff()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap settings", "tap RequiresPinToggleSwitch", "type pin 1234",
                "type pinReentry 1235", "tap ok", "tap close", "type pinReentry 1234",
                "tap ok", "tap RequiresPinToggleSwitch", "tap no", "tap RequiresPinToggleSwitch", "tap yes");
            // The first tap turns the switch on and opens the PIN dialog with both boxes empty.
            Assert.Contains("RequiresPinToggleSwitch: On", phone.After("tap RequiresPinToggleSwitch", 1));
            Assert.Contains("== dialog ==\n  [pin: ]\n  [pinReentry: ]\n  [ok] [cancel]", phone.After("tap RequiresPinToggleSwitch", 1));
            Assert.Contains("== dialog: Password mismatch ==", phone.After("tap ok", 1));
            // Closing the mismatch dialog goes back to the PIN dialog with both boxes still
            // filled, so only the second box is typed again.
            Assert.Contains("== dialog ==\n  [pin: 1234]\n  [pinReentry: 1235]\n", phone.After("tap close"));
            // The last tap ok follows the matching entry, which closes the dialog and keeps the
            // switch on.
            Assert.Contains("RequiresPinToggleSwitch: On", phone.After("tap ok"));
            Assert.DoesNotContain("dialog", phone.After("tap ok"));
            // The second tap on the switch asks before the PIN is removed; No keeps it on and Yes
            // turns it off.
            Assert.Contains("== dialog: WinKee - remove app password ==", phone.After("tap RequiresPinToggleSwitch", 2));
            Assert.Contains("RequiresPinToggleSwitch: On", phone.After("tap no"));
            Assert.Contains("RequiresPinToggleSwitch: Off", phone.After("tap yes"));
        }

        [Fact]
        public void SettingsUserNamesAndColoursInList()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap settings", "tap DisplayUsernameInListToggleSwitch", "back",
                "tap settings", "tap UseColorsInListToggleSwitch", "back");
            // With user names on, each title is followed by " / " and the user name.
            Assert.Contains("  - bank / bob\n  # M\n  - Mail / alice\n", phone.After("back", 1));
            // The colour shows in braces after the title, and the earlier user-name setting still
            // holds.
            Assert.Contains("  - Mail {#FF0000} / alice\n", phone.After("back"));
        }

        [Fact]
        public void SettingsRecentFilesOffAndClear()
        {
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap settings", "tap UseMRUToggleSwitch", "back",
                "tap switch database", "tap Yes", Phone.Unlock, "tap settings", "tap clear recent files", "back", "tap switch database", "tap Yes",
                Phone.Unlock, "tap settings", "tap UseMRUToggleSwitch", "tap UseMRUToggleSwitch", "back", "tap switch database", "tap Yes");
            // Clearing the list leaves the recent-files setting on.
            Assert.Contains("UseMRUToggleSwitch: On", phone.After("tap clear recent files"));
            Assert.DoesNotContain("- demo.kdbx", phone.After("tap Yes", 2));
            // The unlock just before this recorded the file again, so switching the setting off
            // and back on has to empty the list.
            Assert.DoesNotContain("- demo.kdbx", phone.After("tap Yes"));
        }

        [Fact]
        public void ResumeAsksForPin()
        {
            Phone right = Phone.Run(Phone.NewAppData(), Phone.Unlock, SetPin, "suspend", "resume", "type password 1234", "tap ok");
            Assert.Contains("== dialog ==\n  [password: ]\n  [ok] [cancel]", right.After("resume"));
            Assert.StartsWith("== WinKee.Pages.DatabasePage ==", right.After("tap ok"));
            Assert.DoesNotContain("dialog", right.After("tap ok"));
            Phone wrong = Phone.Run(Phone.NewAppData(), Phone.Unlock, SetPin, "suspend", "resume", "type password 1", "tap ok", "tap ok", "tap ok");
            // Counting SetPin's own tap ok as the first, the third is the second try with the
            // wrong PIN and the dialog is still open; the last try closes the app.
            Assert.Contains("  [password: *]\n  1\n", wrong.After("tap ok", 3));
            Assert.Equal("(Application.Exit: the app closed)\n", wrong.After("tap ok"));
            Phone cancel = Phone.Run(Phone.NewAppData(), Phone.Unlock, SetPin, "suspend", "resume", "tap cancel");
            // Cancelling the PIN dialog closes the app.
            Assert.Equal("(Application.Exit: the app closed)\n", cancel.After("tap cancel"));
            Phone opened = Phone.Run(Phone.NewAppData(), Phone.Unlock, SetPin, "suspend", "resume", "open Data/demo.kdbx", "type password 1234", "tap ok");
            // A file opened from another app while locked waits until the PIN is accepted, then
            // shows up as the chosen file.
            Assert.Contains("  demo.kdbx\n  <temporary path>\n", opened.After("tap ok"));
        }

        [Fact]
        public void TerminatedAppComesBackWithFilterAndFolder()
        {
            string appData = Phone.NewAppData();
            Phone.Run(appData, Phone.Unlock, "type SearchBox al", "tap folders", "tap Work", "suspend", "terminate");
            // Reusing the folder restores the database page in the folder shown before terminate,
            // without a new unlock.
            Phone phone = Phone.Run(appData, "tap list");
            Assert.Contains("== WinKee.Pages.DatabasePage ==\n  /Work\n  - Deep\n  - Server\n", phone.First);
            // Going back to the list also restores the saved filter, which matches only Mail.
            Assert.Contains("  [SearchBox: al]\n  # M\n  - Mail\napp bar", phone.After("tap list"));
            Phone.Run(appData, Phone.Unlock, "suspend");
            // Without terminate after suspend, the next run starts on the start page again.
            Assert.StartsWith("== WinKee.Pages.MainPage ==", Phone.Run(appData).First);
        }

        [Fact]
        public void BackButton()
        {
            Phone start = Phone.Run(Phone.NewAppData(), "back");
            // Back on the start page closes the app.
            Assert.Equal("(Application.Exit: the app closed)\n", start.After("back"));
            Phone phone = Phone.Run(Phone.NewAppData(), Phone.Unlock, "tap Mail", "back", "tap settings", "back", "tap about", "back", "back");
            // Back from entry details, settings and about each returns to the same screen as right
            // after the unlock.
            Assert.Equal(phone.After("wait"), phone.After("back", 1));
            Assert.Equal(phone.After("wait"), phone.After("back", 2));
            Assert.Equal(phone.After("wait"), phone.After("back", 3));
            // Back on the database page sends the app to the background instead of closing it.
            Assert.Equal("(the app is in the background)\n", phone.After("back"));
        }
    }
}
