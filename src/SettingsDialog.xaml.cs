/*
 * Settings window that fills its controls from Settings and enables Save only after the user
 * changes something. On Save it writes each value back through AddOrUpdateAppSetting. LoadSettings
 * fills the controls with their change handlers detached, so loading alone never enables Save.
 * DialogResult becomes true only through BtnSave_Click, which tells the caller that settings were
 * written.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HardwareAgentAdmin;

namespace HardwareAgentAdmin
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        public Settings Settings;

        public SettingsDialog(Settings settings)
        {
            this.Settings = settings;

            InitializeComponent();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        this.LoadSettings();
           
        }

        private void LoadSettings()
        {

            // Handlers are removed first so the programmatic assignments below don't count as user
            // edits.
            txtSmtpServer.TextChanged -= TxtSetting_TextChanged;
            txtSmtpUsername.TextChanged -= TxtSetting_TextChanged;
            txtSmtpPassword.TextChanged -= TxtSetting_TextChanged;
            txtLogFilePath.TextChanged -= TxtSetting_TextChanged;
            cmbLogLevel.SelectionChanged -= CmbSetting_SelectionChanged;
            chkFowardToKiosk.Click -= ChkFowardToKiosk_Click;


            txtSmtpServer.Text = this.Settings.SmtpServer;
            txtSmtpUsername.Text = this.Settings.SmtpUsername;
            txtSmtpPassword.Text = this.Settings.SmtpPassword;
            txtLogFilePath.Text = this.Settings.LogFilePath;

            var logLevel = this.Settings.LogLevel;

            // Selects the item whose Tag text equals the stored level. With no match, the
            // selection stays as it was. Every item must be a ComboBoxItem with a Tag.
            foreach (ComboBoxItem item in cmbLogLevel.Items)
            {
                if (item.Tag.ToString() == logLevel)
                {
                    cmbLogLevel.SelectedItem = item;
                    break;
                }
            }



            chkFowardToKiosk.IsChecked = this.Settings.ForwardToKiosk;

            // txtAutoStartInterval gets its handler only below, after this assignment, so filling
            // it doesn't enable Save either.
            txtAutoStartInterval.Text = this.Settings.AutoStartInterval.ToString();

            txtSmtpServer.TextChanged += TxtSetting_TextChanged;
            txtSmtpUsername.TextChanged += TxtSetting_TextChanged;
            txtSmtpPassword.TextChanged += TxtSetting_TextChanged;
            txtLogFilePath.TextChanged += TxtSetting_TextChanged;
            cmbLogLevel.SelectionChanged += CmbSetting_SelectionChanged;
            chkFowardToKiosk.Click += ChkFowardToKiosk_Click;
            txtAutoStartInterval.TextChanged += TxtSetting_TextChanged;
        }

        private void ChkFowardToKiosk_Click(object sender, RoutedEventArgs e)
        {
            btnSave.IsEnabled = true;
        }

        private void CmbSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnSave.IsEnabled = true;
        }

        private void TxtSetting_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnSave.IsEnabled = true;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Text fields are trimmed before saving.
            this.Settings.AddOrUpdateAppSetting("SmtpServer", txtSmtpServer.Text.Trim());
            this.Settings.AddOrUpdateAppSetting("SmtpUsername", txtSmtpUsername.Text.Trim());
            // The SMTP password is saved untrimmed, unlike the other text fields.
            this.Settings.AddOrUpdateAppSetting("SmtpPassword", txtSmtpPassword.Text);
            this.Settings.AddOrUpdateAppSetting("LogFilePath", txtLogFilePath.Text.Trim());

            // Log level is written only when a ComboBoxItem is selected, and its Tag text is the
            // stored value.
            if (cmbLogLevel.SelectedItem is ComboBoxItem selectedLogLevel)
            {
                this.Settings.AddOrUpdateAppSetting("LogLevel", selectedLogLevel.Tag.ToString());
            }

            // Stored as the lowercase text true or false. An unchecked box and an indeterminate
            // box both give false.
            var fowardsToKiosk = "false";

            if (chkFowardToKiosk.IsChecked == true)
            {
                fowardsToKiosk = "true";
            }

            this.Settings.AddOrUpdateAppSetting("ForwardToKiosk", fowardsToKiosk);

            var autoStartInterval = 10;

            // Unparsable text writes nothing, so the previous setting is kept. Values below 1 are
            // raised to 1: 0 or -5 store 1, while 15 stores 15.
            if (int.TryParse(txtAutoStartInterval.Text, out autoStartInterval))
            {
                if (autoStartInterval < 1)
                {
                    autoStartInterval = 1;
                }

                this.Settings.AddOrUpdateAppSetting("AutoStartInterval", autoStartInterval.ToString());
            }

            // DialogResult true tells the caller that the settings were written.
            DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
