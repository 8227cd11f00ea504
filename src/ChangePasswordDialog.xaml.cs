/*
 * Modal dialog that exposes its three password boxes as read-only string properties; OK closes
 * with DialogResult true and Cancel with false, and the caller reads the properties after
 * ShowDialog returns.
 */
using System.Windows;

namespace ModManagerGUI
{
    public partial class ChangePasswordDialog : Window
    {
        public string OldPassword => txtOldPassword.Password;
        public string NewPassword => txtNewPassword.Password;
        public string ConfirmPassword => txtConfirmPassword.Password;

        public ChangePasswordDialog()
        {
            InitializeComponent();
            // Focus goes to the old-password box as soon as the components exist.
            txtOldPassword.Focus();
        }

        public ChangePasswordDialog(Window owner) : this()
        {
            Owner = owner;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
