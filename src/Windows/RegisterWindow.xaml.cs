/*
 * Collects a name, email and password for a new account and checks them locally. It then sends
 * them with the machine's hardware ID to LicenseManager.RegisterAsync and shows the message that
 * comes back. The dialog closes with a true DialogResult only when registration succeeds; Cancel
 * closes it with false.
 */
using System;
using System.Windows;
using DalsaLix.Services;

namespace DalsaLix.Windows
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text.Trim();
            string password = PasswordBox.Password;
            // Email is trimmed first, so an email of only spaces counts as empty. The password is
            // not trimmed.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Vui lòng nhập Email và Mật khẩu.", "Đăng ký", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (password != ConfirmPasswordBox.Password)
            {
                MessageBox.Show("Mật khẩu nhập lại không khớp.", "Đăng ký", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled across the await so a second click cannot start a second
            // request. The finally re-enables it whether RegisterAsync returns or throws.
            RegisterButton.IsEnabled = false;
            try
            {
                var (success, message) = await LicenseManager.Instance.RegisterAsync(NameTextBox.Text.Trim(), email, password, HardwareHelper.GetHardwareId());
                MessageBox.Show(message, "Đăng ký", MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Error);
                if (success)
                {
                    DialogResult = true;
                    Close();
                }
            }
            finally
            {
                RegisterButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
