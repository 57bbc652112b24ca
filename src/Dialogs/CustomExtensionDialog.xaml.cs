/*
 * Collects file extensions from one text box when the primary button is pressed, splitting on
 * spaces, commas and semicolons. Invalid pieces show a warning and keep the dialog open; otherwise
 * the distinct pieces go to ExtensionStrings for the caller.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WinKee.Dialogs
{
    public sealed partial class CustomExtensionDialog : ContentDialog
    {
        public CustomExtensionDialog()
        {
            this.InitializeComponent();
            ExtensionTextBox.Focus(FocusState.Pointer);
        }

        public string[] ExtensionStrings { get; private set; }
        private readonly Regex extensionValidator = new Regex("^[a-zA-Z0-9]+$", RegexOptions.IgnoreCase);
        
        private void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Empty text closes the dialog without setting ExtensionStrings, which stays null on a
            // fresh dialog.
            if (String.IsNullOrEmpty(ExtensionTextBox.Text))
                return;

            // "pdf, txt;doc" gives three pieces; separators alone give an empty array that passes
            // validation.
            var extensions = ExtensionTextBox.Text.Split(new[] {' ', ',', ';'}, StringSplitOptions.RemoveEmptyEntries);

            if (extensions.Any(s => !extensionValidator.IsMatch(s)))
            {
                WarningTextBlock.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // Distinct compares case-sensitively, so "PDF" and "pdf" both remain. Rejected input
            // never reaches this point.
            ExtensionStrings = extensions.Distinct().ToArray();
        }

        private void ContentDialog_SecondaryButtonClick(ContentDialog sender,
            ContentDialogButtonClickEventArgs args)
        {
        }
    }
}
