/*
 * Sign-in dialog for the licence. It prefills saved credentials, sends the email, password and
 * hardware id to LicenseManager.LoginAsync, saves the credentials only after a successful login,
 * and closes with DialogResult true; Cancel closes with false.
 */
using System;
using System.Windows;
using DalsaLix.Services;

namespace DalsaLix.Windows
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();

            // Null means nothing was saved, so the fields stay empty.
            var credentials = SecureStorage.LoadCredentials();
            if (credentials != null)
            {
                EmailTextBox.Text = credentials.Email;
                PasswordBox.Password = credentials.Password;
                RememberMeCheckBox.IsChecked = credentials.RememberMe;
            }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text.Trim();
            string password = PasswordBox.Password;
            // The password is not trimmed, so surrounding spaces are sent as typed.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Vui lòng nhập Email và Mật khẩu.", "Đăng nhập", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled while awaiting so a second click cannot start a parallel login. The finally
            // block re-enables it on every outcome, including an exception from LoginAsync.
            LoginButton.IsEnabled = false;
            try
            {
                var (success, message, _) = await LicenseManager.Instance.LoginAsync(email, password, HardwareHelper.GetHardwareId());
                if (!success)
                {
                    MessageBox.Show(message, "Đăng nhập thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                SecureStorage.SaveCredentials(email, password, RememberMeCheckBox.IsChecked == true);
                // Setting DialogResult requires the window to have been shown with ShowDialog.
                DialogResult = true;
                Close();
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
