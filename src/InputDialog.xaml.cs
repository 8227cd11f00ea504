/*
 * Modal prompt that shows a message, collects masked input and reports confirmation through
 * DialogResult; OK and Enter both go through ConfirmInput, while Cancel and Escape set false.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ModManagerGUI
{
    public partial class InputDialog : Window
    {
        /// <summary>
        /// Stays null unless the dialog was confirmed, so read it only after DialogResult is true.
        /// </summary>
        public string InputText { get; private set; }

        public InputDialog(string prompt, string title)
        {
            InitializeComponent();
            Title = title;
            txtPrompt.Text = prompt;
            txtInput.Focus();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            ConfirmInput();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ConfirmInput();
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }

        private void ConfirmInput()
        {
            // Reads Password rather than Text, so the entry is masked while typed.
            InputText = txtInput.Password;
            DialogResult = true;
            Close();
        }
    }
}
