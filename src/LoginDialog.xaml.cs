/*
 * Login window that shows the saved API address and decrypted saved credentials, and lets the user
 * unlock the address for editing through a confirm/cancel toggle. On login it writes the URL and
 * encrypted credentials to Settings, then fetches the organization's API users. From the
 * HardwareAgent user it keeps the organization, public ID and secret key, then fetches and stores
 * JWT tokens. Settings must be set before the window loads, because Window_Loaded reads from it.
 * The caller learns of success through DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HABusinessLogic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using HelperLibrary;
using System.Collections.Generic;
using System.Text;
using DataModel;
using System.Windows.Input;
using System.Windows.Threading;


namespace HardwareAgentAdmin
{
    /// <summary>
    /// Interaction logic for LoginDialog.xaml
    /// </summary>
    public partial class LoginDialog : Window
    {
        private bool apiUrlChanged = false;

        public Settings Settings;


        public LoginDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Settings is stored before InitializeComponent, so it is already set when Loaded fires.
        /// </summary>
        public LoginDialog(Settings settings)
        {
            this.Settings = settings;

            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.txtEbApiUrl.Text = this.Settings.EbApiUrl;

                // This key and vector must match those in BtnLogin_Click, because the stored
                // username and password were encrypted there.
                byte[] key = Encoding.ASCII.GetBytes("REPLACE_WITH_24_BYTE_KEY");
                byte[] vector = Encoding.ASCII.GetBytes("IV_8BYTE");
                Encryption util = new Encryption(key, vector);

                // Empty or missing stored values are skipped, leaving the field blank.
                if (!String.IsNullOrEmpty(this.Settings.Username))
                {
                    this.txtUsername.Text = util.DecryptStr(this.Settings.Username);
                }

                if (!String.IsNullOrEmpty(this.Settings.Password))
                {
                    this.pwdPassword.Password = util.DecryptStr(this.Settings.Password);
                }

            }
            catch(Exception ex)
            {
                // Any exception while filling the fields is shown in a message box, and the dialog
                // stays open with whatever was filled so far.
                MessageBox.Show("Exception thrown during Login: " + ex.ToStringRecursive(), "Exception during Login", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            


            try
            {

                var apiUrl = txtEbApiUrl.Text.Trim();

                // The URL and encrypted credentials are passed to AddOrUpdateAppSetting before any
                // API call, so this happens even when the login later fails or throws.
                this.Settings.AddOrUpdateAppSetting("APIURIRoot", apiUrl);


                var username = txtUsername.Text.Trim();
                // The password is not trimmed, so leading or trailing spaces stay part of it.
                var password = pwdPassword.Password;

                byte[] key = Encoding.ASCII.GetBytes("REPLACE_WITH_24_BYTE_KEY");
                byte[] vector = Encoding.ASCII.GetBytes("IV_8BYTE");
                Encryption encryptUtil = new Encryption(key, vector);

                this.Settings.AddOrUpdateAppSetting("Username", encryptUtil.EncryptStr(username));
                this.Settings.AddOrUpdateAppSetting("Password", encryptUtil.EncryptStr(password));

                List<APIUser> apiUsers = BLHardwareIntegration.GetAPIUsers(username, password);

                // A null list and an empty list both lead to the same "no API users" message.
                if (apiUsers != null && apiUsers.Count > 0)
                {
                    var found = false;
                    

                    foreach (var user in apiUsers)
                    {
                        // Only the first user named HardwareAgent is used, compared ignoring case
                        // under the current culture. Its organization, public ID and secret key
                        // are stored as their ToString() text.
                        if(user.APIUserName.Equals("HardwareAgent", StringComparison.CurrentCultureIgnoreCase))
                        {
                            found = true;
                            this.Settings.AddOrUpdateAppSetting("OrganizationSys", user.OrganizationSys.ToString());
                            this.Settings.AddOrUpdateAppSetting("PublicID", user.APIPublicID.ToString());
                            this.Settings.AddOrUpdateAppSetting("SecretKey", user.APISecretKey.ToString());
                            break;
                        }
                    }

                    if (found)
                    {
                        // Tokens are requested only after the HardwareAgent user was found. The
                        // expiry date is stored as its ToString() text.
                        var token = BLHardwareIntegration.GetJwtTokens(username, password);
                        this.Settings.AddOrUpdateAppSetting("JwtToken", token.JWT);
                        this.Settings.AddOrUpdateAppSetting("RefreshToken", token.Refresh);
                        this.Settings.AddOrUpdateAppSetting("TokenExpireDate", token.ExpireDate.ToString());

                        // Setting DialogResult closes the dialog and makes ShowDialog return true.
                        // Both failure branches leave the dialog open for another try.
                        DialogResult = true;
                    }
                    else
                    {
                        MessageBox.Show("No API Users found for Hardware Agent.");
                    }
                }
                else
                {
                    MessageBox.Show("No API Users found for this organization, or your user does not have permission.");
                }
            }
            catch (Exception ex)
            {
                // Failures from the API calls or settings writes are shown through
                // ToStringRecursive, and the dialog stays open.
                MessageBox.Show("Exception thrown during Login: " + ex.ToStringRecursive(), "Exception during Login", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Unlocks the URL box and swaps the Edit button for Confirm and Cancel.
        /// </summary>
        private void BtnEditApiUrl_Click(object sender, RoutedEventArgs e)
        {
             btnEditApiUrl.Visibility = Visibility.Collapsed;
             btnConfirmEdit.Visibility = Visibility.Visible;
             btnCancelEdit.Visibility = Visibility.Visible;
             txtEbApiUrl.IsEnabled = true;
        }

        /// <summary>
        /// Locks the box again but keeps the typed URL. BtnLogin_Click reads the box text whether
        /// or not an edit was confirmed.
        /// </summary>
        private void BtnConfirmEdit_Click(object sender, RoutedEventArgs e)
        {
            apiUrlChanged = true;

            
            btnEditApiUrl.Visibility = Visibility.Visible;
            btnConfirmEdit.Visibility = Visibility.Collapsed;
            btnCancelEdit.Visibility = Visibility.Collapsed;
            txtEbApiUrl.IsEnabled = false;
        }

        private void BtnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            // Discards the typed URL by reloading Settings.EbApiUrl, then restores the locked
            // state.
            txtEbApiUrl.Text = this.Settings.EbApiUrl;
            
            btnEditApiUrl.Visibility = Visibility.Visible;
            btnConfirmEdit.Visibility = Visibility.Collapsed;
            btnCancelEdit.Visibility = Visibility.Collapsed;
            txtEbApiUrl.IsEnabled = false;
        }

        private void pwdPassword_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Select the whole text when the control got focused
            pwdPassword.SelectAll();
        }
    }
}
