using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WinKee.Controls
{
    /// <summary>
    /// Shows the main fields of the page's entry. The section last realized is kept in Instance,
    /// so that the page's copy commands can select its text.
    /// </summary>
    public sealed partial class MainEntrySection : UserControl
    {
        public MainEntrySection()
        {
            InitializeComponent();
            Instance = this;
        }

        public static MainEntrySection Instance { get; private set; }

        /// <summary>
        /// Focuses the user name and selects it, so that it can be copied.
        /// </summary>
        public void SelectUsername()
        {
            UsernameTextBox.Focus(FocusState.Programmatic);
            UsernameTextBox.SelectAll();
        }

        /// <summary>
        /// Focuses the password and selects it, so that it can be copied.
        /// </summary>
        public void SelectPassword()
        {
            PasswordTextBox.Focus(FocusState.Programmatic);
            PasswordTextBox.SelectAll();
        }
    }
}
