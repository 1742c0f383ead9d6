/*
 * Wraps one hardware integration in a WPF control. The constructor picks a concrete
 * HardwareConnector by matching the integration's device name, then subscribes to its status and
 * fault events. The start and stop buttons run DoStart and DoStop on a thread-pool thread. DoStart
 * builds a settings dictionary from the shared Settings plus the integration's fields and hands it
 * to the connector. Connector events arrive on the raising thread and are marshalled to the UI
 * thread, where they update the buttons, status text and colour, show message boxes and, for
 * faults, may send a rate-limited email. Log text reaches the host through the WriteOutUC event.
 */
using HADataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace HardwareAgentAdmin
{
    /// <summary>
    /// Interaction logic for ConnectorUC.xaml
    /// </summary>
    public partial class ConnectorUC : UserControl
    {
        /// <summary>
        /// Carries every log line this control produces to its subscribers; with no subscriber the
        /// message is simply dropped.
        /// </summary>
        public event EventHandler<WriteOutUCEventArgs> WriteOutUC;
        public void OnWriteOutUC(string message)
        {
            WriteOutUC?.Invoke(this, new WriteOutUCEventArgs(message));
        }
        /// <summary>
        /// Passes through to the connector's status and reads as STOPPED with no connector, in
        /// which case writes are ignored. Writing a different value makes HardwareConnector raise
        /// DeviceStatusChanged, which comes back into Connector_DeviceStatusChanged below.
        /// </summary>
        public DeviceStatus Status
        {
            get
            {
                if (connector != null)
                {
                    return connector.Status;
                }
                return DeviceStatus.STOPPED;
            }
            set
            {
                if (connector != null)
                {
                    connector.Status = value;
                }
            }
        }
        /// <summary>
        /// An indeterminate checkbox (IsChecked null) reads as false.
        /// </summary>
        public bool AutoStart
        {
            get
            {
                if (chkAutoStart.IsChecked.HasValue)
                {
                    return chkAutoStart.IsChecked.Value;
                }
                return false;
            }
        }
        /// <summary>
        /// Used as the prefix of the per-integration auto-start key "&lt;sys&gt;_Auto"; without an
        /// integration the prefix is "0".
        /// </summary>
        public string IntegrationSys
        {
            get
            {
                if (integration != null)
                {
                    return integration.HardwareIntegrationSys.ToString();
                }
                return "0";
            }
        }
        private HardwareIntegrationSummary integration;
        /// <summary>
        /// Stays null when the device name matches none of the constructor's branches, and also
        /// after the parameterless constructor; DoStart, DoStop and Status then do nothing.
        /// </summary>
        private HardwareConnector connector;
        public Settings Settings;
        /// <summary>
        /// Starts five minutes in the past so the first fault after construction already passes the
        /// "more than five minutes since last email" check in Connector_DeviceFaulted.
        /// </summary>
        private DateTime LastSentEmail = DateTime.Now.Subtract(TimeSpan.FromMinutes(5));

        /// <summary>
        /// Leaves integration, connector and Settings null, so DoStart returns at once.
        /// </summary>
        public ConnectorUC()
        {
            InitializeComponent();
        }
        public ConnectorUC(HardwareIntegrationSummary integration, Settings settings)
        {
            this.Settings = settings;

            InitializeComponent();
            
            this.integration = integration;
            this.lblIntegrationName.Content = integration.IntegrationName;
            // The exact device-name strings select the connector type and must stay in step with
            // the list in IsIntegrationSupported. A supported name that is missing here would
            // leave connector null.
            if (integration.DeviceName == "AT10K Document Reader" || integration.DeviceName == "CR5400 Document Reader" || integration.DeviceName == "QS2000 Document Reader")
            {
                // The device name is passed in so that one connector class serves all three reader
                // models named above.
                GemaltoConnector gemaltoConnector = new GemaltoConnector(integration.DeviceName);
                gemaltoConnector.DeviceStatusChanged += Connector_DeviceStatusChanged;
                gemaltoConnector.DeviceFaulted += Connector_DeviceFaulted;
                this.connector = gemaltoConnector;
            }
            else if (integration.DeviceName == "Sytaria Temperature Scanner")
            {
                TMDF05TConnector tmdF05TConnector = new TMDF05TConnector();
                tmdF05TConnector.DeviceFaulted += Connector_DeviceFaulted;
                tmdF05TConnector.DeviceStatusChanged += Connector_DeviceStatusChanged;
                this.connector = tmdF05TConnector;
            }
            else if (integration.DeviceName == "Printer")
            {
                PrintersConnector printersConnector = new PrintersConnector();
                printersConnector.DeviceFaulted += Connector_DeviceFaulted;
                printersConnector.DeviceStatusChanged += Connector_DeviceStatusChanged;
                this.connector = printersConnector;
            }
            else if (integration.DeviceName == "DS457 Document Scanner")
            {
                DS457Connector ds457Connector = new DS457Connector();
                ds457Connector.DeviceFaulted += Connector_DeviceFaulted;
                ds457Connector.DeviceStatusChanged += Connector_DeviceStatusChanged;
                this.connector = ds457Connector;
            }
        }

        /// <summary>
        /// Task.Run keeps the connector's start work off the UI thread. If DoStart throws, the
        /// await rethrows the exception here on the UI thread.
        /// </summary>
        private async void BtnStartIntegration_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() => 
            {
                DoStart();
            });
        }
        /// <summary>
        /// Needs both an integration and a connector, and Settings must be loaded, because
        /// SettingsObj.Settings is read directly.
        /// </summary>
        public void DoStart()
        {
            if (integration == null || connector == null)
            {
                return;
            }
            // Copies the shared dictionary so that the integration-specific keys added below stay
            // out of Settings. Dictionary.Add throws if any of these five keys is already in the
            // shared settings.
            Dictionary<string, string> settingsDic = new Dictionary<string, string>(Settings.SettingsObj.Settings);
            settingsDic.Add("IntegrationID", integration.IntegrationID.ToString());
            settingsDic.Add("Networkable", integration.Networkable.ToString());
            settingsDic.Add("HardwareIntegrationDeviceSys", integration.HardwareIntegrationDeviceSys.ToString());
            settingsDic.Add("HardwareIntegrationSys", integration.HardwareIntegrationSys.ToString());
            settingsDic.Add("IntegrationName", integration.IntegrationName);
            // The log defaults are added only when missing, and they match the defaults that
            // Settings.LoadSettings writes on first run.
            if (!settingsDic.ContainsKey("LogFilePath"))
            {
                settingsDic.Add("LogFilePath", "C:\\ConnectorLogsHardware\\");
            }
            if (!settingsDic.ContainsKey("LogLevel"))
            {
                settingsDic.Add("LogLevel", "4");
            }
            connector.Start(settingsDic);
        }
        /// <summary>
        /// Mirrors the start handler: stopping runs on a thread-pool thread, and an exception from
        /// DoStop is rethrown here after the await.
        /// </summary>
        private async void BtnStopIntegration_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() => 
            {
                DoStop();
            });
        }
        public void DoStop()
        {
            if (connector == null)
            {
                return;
            }
            connector.Stop();
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the connector's raising thread until this UI update has run.
        /// </summary>
        private void Connector_DeviceStatusChanged(object sender, DeviceStatusChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() => 
            {
                try
                {
                    this.txtStatusText.Text = e.Status.ToString();
                    // STARTING and STOPPING disable both buttons so that no second command is
                    // issued mid-transition. STOPPED and FAULTED allow a restart, and RUNNING
                    // allows only stop.
                    if (e.Status == DeviceStatus.STOPPED)
                    {
                        this.btnStartIntegration.IsEnabled = true;
                        this.btnStopIntegration.IsEnabled = false;
                        this.lblStatusColor.Background = new SolidColorBrush(Colors.DimGray);
                    }
                    else if (e.Status == DeviceStatus.STARTING)
                    {
                        this.btnStartIntegration.IsEnabled = false;
                        this.btnStopIntegration.IsEnabled = false;
                        this.lblStatusColor.Background = new SolidColorBrush(Colors.YellowGreen);
                    }
                    else if (e.Status == DeviceStatus.RUNNING)
                    {
                        this.btnStartIntegration.IsEnabled = false;
                        this.btnStopIntegration.IsEnabled = true;
                        this.lblStatusColor.Background = new SolidColorBrush(Colors.ForestGreen);
                    }
                    else if (e.Status == DeviceStatus.STOPPING)
                    {
                        this.btnStartIntegration.IsEnabled = false;
                        this.btnStopIntegration.IsEnabled = false;
                        this.lblStatusColor.Background = new SolidColorBrush(Colors.YellowGreen);
                    }
                    else if (e.Status == DeviceStatus.FAULTED)
                    {
                        this.btnStartIntegration.IsEnabled = true;
                        this.btnStopIntegration.IsEnabled = false;
                        this.lblStatusColor.Background = new SolidColorBrush(Colors.OrangeRed);
                    }
                    this.WriteOut(integration.IntegrationName + " Status changed to: "+ e.Status.ToString());
                }
                catch (Exception ex)
                {
                    this.WriteOut("Exception in Connector_DeviceStatusChanged():");
                    this.WriteOut(ex);
                    MessageBox.Show(ex.Message, "Exception in Connector_DeviceStatusChanged() for "+ integration.IntegrationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
        /// <summary>
        /// Logs the fault and its original exception and alerts the user, then emails the SMTP
        /// username if SMTP is configured and the five-minute throttle allows it.
        /// </summary>
        private void Connector_DeviceFaulted(object sender, DeviceFaultedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    string message = "An error occurred in a connector for integration name: " + integration.IntegrationName+". Reason: " + e.Message;
                    this.WriteOut(message);
                    if (e.OriginalException != null)
                    {
                        this.WriteOut(e.OriginalException.ToStringRecursive());
                    }
                    // The modal box runs inside Dispatcher.Invoke, so the raising connector thread
                    // stays blocked until the user closes it, and only then is any email sent.
                    MessageBox.Show(message, "Hardware Device Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // An email is attempted only when the server, username and password settings
                    // are all non-blank.
                    if (!string.IsNullOrWhiteSpace(Settings.SmtpServer)
                        && !string.IsNullOrWhiteSpace(Settings.SmtpUsername)
                        && !string.IsNullOrWhiteSpace(Settings.SmtpPassword))
                    {
                        // Allows at most one email per five minutes: a fault at minute 0 sends,
                        // one at minute 3 is skipped, and one at minute 6 sends. The stamp is set
                        // before sending, so a failed send also starts the window.
                        if (DateTime.Now.Subtract(LastSentEmail) > TimeSpan.FromMinutes(5))
                        {
                            LastSentEmail = DateTime.Now;
                            try
                            {
                                using (var smtpClient = new System.Net.Mail.SmtpClient(Settings.SmtpServer))
                                using (System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage())
                                {
                                    // The recipient is the SMTP username itself, so that value
                                    // must be a valid mail address; otherwise To.Add throws and
                                    // the inner catch reports it.
                                    smtpClient.UseDefaultCredentials = false;
                                    smtpClient.Credentials = new System.Net.NetworkCredential(Settings.SmtpUsername, Settings.SmtpPassword);
                                    smtpClient.EnableSsl = true;
                                    mailMessage.From = new System.Net.Mail.MailAddress("alerts@sytaria.com");
                                    mailMessage.To.Add(Settings.SmtpUsername);
                                    mailMessage.Body = message;
                                    mailMessage.Subject = "Hardware Device Error";
                                    smtpClient.Send(mailMessage);
                                }
                            }
                            catch (Exception mailEx)
                            {
                                this.WriteOut("Exception sending email in Connector_DeviceFaulted():");
                                this.WriteOut(mailEx);
                                MessageBox.Show(mailEx.Message, "Exception sending email in Connector_DeviceFaulted()", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.WriteOut("Exception in Connector_DeviceFaulted():");
                    this.WriteOut(ex);
                    MessageBox.Show(ex.Message, "Exception in Connector_DeviceFaulted()", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// List.Contains uses ordinal, case-sensitive string equality, so a name differing only in
        /// case is unsupported.
        /// </summary>
        public static bool IsIntegrationSupported(string deviceName)
        {
            if (new List<string>() { "AT10K Document Reader", "CR5400 Document Reader", "Printer", "Sytaria Temperature Scanner", "DS457 Document Scanner", "QS2000 Document Reader" }.Contains(deviceName))
            {
                return true;
            }
            return false;
        }
        private void WriteOut(string message)
        {
            OnWriteOutUC(message);
        }
        /// <summary>
        /// ToStringRecursive includes inner and aggregated exceptions, so the whole chain is
        /// logged.
        /// </summary>
        private void WriteOut(Exception ex)
        {
            WriteOut(ex.ToStringRecursive());
        }

        /// <summary>
        /// Writes "&lt;IntegrationSys&gt;_Auto" as "True" or "False" and saves the file at once.
        /// Settings.GetAutoStartup lowercases the value, so "True" reads back as enabled.
        /// </summary>
        private void chkAutoStart_Checked(object sender, RoutedEventArgs e)
        {
            Settings.AddOrUpdateAppSetting(this.IntegrationSys + "_Auto", string.Format("{0}", this.AutoStart));
        }
    }
    public class WriteOutUCEventArgs : EventArgs
    {
        public string Message { get; set; }

        public WriteOutUCEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
