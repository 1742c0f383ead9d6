/*
 * Main window of the admin agent. On load it reads settings, logs in for JWT tokens and builds one
 * ConnectorUC per active, supported hardware integration. Connectors marked for auto-start are
 * queued and started one at a time by a one-shot timer that re-arms itself, with a limit on
 * retries. Closing the window only minimizes it. The real exit path stops all connectors, saves
 * their auto-start flags and shuts the application down. All diagnostics go through WriteOut,
 * which writes to the console and, once a log folder is configured, to a rolling log file.
 */
using DataModel;
using HABusinessLogic;
using HADataModel;
using HelperLibrary;
using H.NotifyIcon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HardwareAgentAdmin
{
    public partial class MainWindow : Window
    {
        private TextLogWriterTraceListener listener;

        private TraceSource source;

        /// <summary>
        /// 52428800 bytes is 50 × 1024 × 1024, so each log piece holds up to 50 MiB.
        /// </summary>
        private const int logFileSize = 52428800;

        /// <summary>
        /// Passed to InitListener as maxFileCount, which overrides that method's default of 5.
        /// </summary>
        private const int logPiecesCount = 2;

        private DateTime LastSentEmail = DateTime.Now.Subtract(TimeSpan.FromMinutes(5.0));

        private Settings Settings = new Settings();

        private List<HardwareIntegrationSummary> availableIntegrations = new List<HardwareIntegrationSummary>();

        private HardwareIntegrationSummary activeIntegration;

        private System.Threading.Timer autoStartTimer;

        /// <summary>
        /// Queue of connectors still waiting to be auto-started. AutoStartTimer_Elapsed works on
        /// the head and moves retried connectors to the back.
        /// </summary>
        private List<ConnectorUC> autoStartConnectors = new List<ConnectorUC>();

        /// <summary>
        /// Start attempts per IntegrationSys, keyed by that value. A missing key means the first
        /// attempt has not been made yet.
        /// </summary>
        private Dictionary<string, int> autoStartRetries = new Dictionary<string, int>();

        /// <summary>
        /// Stays null until settings load, and WriteOut skips file logging while it is blank.
        /// </summary>
        private string LogFilePath { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            Title = $"Sytaria Hardware Agent v{version.Major}.{version.Minor}.{version.Build}";

            Cursor = Cursors.Wait;
            lblStatus.Content = "Loading Settings...";
            staPleaseLogin.Visibility = Visibility.Hidden;
            splConnectors.Children.Clear();

            // Hands control back to the dispatcher once before the blocking settings load.
            await Task.Yield();

            try
            {
                Settings.LoadSettings();
                LogFilePath = Settings.LogFilePath;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception thrown while getting settings: " + ex.ToStringRecursive(), "Exception during Login", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            DoWindowLoadAsync();
        }

        /// <summary>
        /// Shared reload path for first load, login and settings changes. It stops and removes the
        /// existing connectors first, so connectors are always rebuilt from scratch. Without stored
        /// credentials it disables the main grid and shows the login prompt. Any failure during
        /// login or loading ends in the same disabled state plus a message asking the user to log
        /// in again.
        /// </summary>
        private async Task DoWindowLoadAsync()
        {
            Cursor = Cursors.Wait;

            try
            {
                StopConnectors(false);
                splConnectors.Children.Clear();

                if (string.IsNullOrWhiteSpace(Settings.OrganizationSys)
                    || string.IsNullOrWhiteSpace(Settings.ApiPublicID)
                    || string.IsNullOrWhiteSpace(Settings.ApiSecretKey))
                {
                    grdMainContent.IsEnabled = false;
                    staPleaseLogin.Visibility = Visibility.Visible;
                    return;
                }

                lblStatus.Content = "Logging in...";
                grdMainContent.IsEnabled = true;
                staPleaseLogin.Visibility = Visibility.Hidden;

                await Task.Yield();

                byte[] key = Encoding.ASCII.GetBytes("REPLACE_WITH_24_BYTE_KEY");
                byte[] vector = Encoding.ASCII.GetBytes("IV_8BYTE");
                Encryption encryption = new Encryption(key, vector);

                // The stored Username and Password go through DecryptStr before being sent to
                // GetJwtTokens.
                Tokens tokens = BLHardwareIntegration.GetJwtTokens(encryption.DecryptStr(Settings.Username), encryption.DecryptStr(Settings.Password));
                if (tokens == null)
                {
                    throw new Exception("Could not retrieve JWT tokens");
                }
                // A JWT starting with "Exception" carries error text instead of a token. Login is
                // retried once after 15 seconds, and a second such result is thrown as the
                // exception message.
                if (tokens.JWT.StartsWith("Exception"))
                {
                    WriteOut("Exception in DoWindowLoad(): " + tokens.JWT);
                    WriteOut("Retrying login");
                    await Task.Delay(15000);
                    tokens = BLHardwareIntegration.GetJwtTokens(encryption.DecryptStr(Settings.Username), encryption.DecryptStr(Settings.Password));
                    if (tokens == null)
                    {
                        throw new Exception("Could not retrieve JWT tokens");
                    }
                    if (tokens.JWT.StartsWith("Exception"))
                    {
                        throw new Exception(tokens.JWT);
                    }
                }
                // Stores both tokens and their expiry as app settings so they are kept for later
                // use.
                Settings.AddOrUpdateAppSetting("JwtToken", tokens.JWT);
                Settings.AddOrUpdateAppSetting("RefreshToken", tokens.Refresh);
                Settings.AddOrUpdateAppSetting("TokenExpireDate", tokens.ExpireDate.ToString());

                LoadIntegrations();

                // Must run after LoadIntegrations, because it walks the connectors that call just
                // added to splConnectors.
                AutoStartConnectors();
            }
            catch (Exception ex)
            {
                WriteOut("Exception in DoWindowLoad():");
                WriteOut(ex);
                Dispatcher.Invoke(() =>
                {
                    grdMainContent.IsEnabled = false;
                    staPleaseLogin.Visibility = Visibility.Visible;
                });
                MessageBox.Show("An error occurred while loading the hardware agent. Please login again.", "Exception in DoWindowLoad()", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // Runs on both success and failure, and also on the early return when credentials
                // are missing.
                Dispatcher.Invoke(() =>
                {
                    Cursor = Cursors.Arrow;
                    lblStatus.Content = "";
                });
            }
        }

        /// <summary>
        /// Queues every connector whose integration is flagged for auto-start, ticks its checkbox
        /// and disables it. The reload button is also disabled until the queue drains in
        /// AutoStartTimer_Elapsed.
        /// </summary>
        private void AutoStartConnectors()
        {
            try
            {
                autoStartConnectors.Clear();
                autoStartRetries.Clear();
                foreach (ConnectorUC cnct in splConnectors.Children)
                {
                    if (Settings.GetAutoStartup(cnct.IntegrationSys))
                    {
                        cnct.chkAutoStart.IsChecked = true;
                        autoStartConnectors.Add(cnct);
                        // The timer is created only when the first connector is queued. Its period
                        // is Timeout.Infinite, so it fires once and the callback re-arms it. With
                        // AutoStartInterval = 30 the first attempt comes after 30000 ms.
                        if (autoStartConnectors.Count == 1)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                lblStatus.Content = "Attempting to start hardware...";
                            });
                            autoStartTimer?.Dispose();
                            autoStartTimer = new System.Threading.Timer(AutoStartTimer_Elapsed, null, Settings.AutoStartInterval * 1000, Timeout.Infinite);
                        }

                        cnct.IsEnabled = false;
                        btnReloadIntegrations.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteOut("Exception in StartConnectors():");
                WriteOut(ex);
                MessageBox.Show(ex.Message, "Exception in StartConnectors()", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, and Dispatcher.Invoke moves all queue and UI work onto the
        /// UI thread. Each tick handles only the head of the queue. A connector gets at most two
        /// DoStart calls. On the first pass it has no retry entry, so the entry is set to 0 and it
        /// starts. On the second pass the entry is 0, so it becomes 1 and it starts again. On the
        /// third pass the entry is above 0, so it is dropped from the queue and re-enabled even if
        /// it is not running.
        /// </summary>
        private void AutoStartTimer_Elapsed(object state)
        {
            Dispatcher.Invoke(() =>
            {
                bool startNow;
                try
                {
                    startNow = false;
                    if (autoStartConnectors.Count > 0)
                    {
                        ConnectorUC cnct = autoStartConnectors[0];
                        // A connector that reached RUNNING since the last tick leaves the queue
                        // and becomes usable again.
                        if (cnct.Status == DeviceStatus.RUNNING)
                        {
                            autoStartConnectors.RemoveAt(0);
                            cnct.IsEnabled = true;
                        }
                        else
                        {
                            if (autoStartRetries.ContainsKey(cnct.IntegrationSys))
                            {
                                if (autoStartRetries[cnct.IntegrationSys] > 0)
                                {
                                    autoStartConnectors.RemoveAt(0);
                                    cnct.IsEnabled = true;
                                }
                                else
                                {
                                    autoStartRetries[cnct.IntegrationSys]++;
                                    autoStartConnectors.RemoveAt(0);
                                    // Moving the connector to the back lets the others get their
                                    // attempts before this one is retried.
                                    autoStartConnectors.Add(cnct);
                                    startNow = true;
                                }
                            }
                            else
                            {
                                autoStartRetries.Add(cnct.IntegrationSys, 0);
                                autoStartConnectors.RemoveAt(0);
                                autoStartConnectors.Add(cnct);
                                startNow = true;
                            }
                        }
                        if (startNow)
                        {
                            // Any connector already RUNNING right after DoStart is dequeued at
                            // once rather than waiting for the next tick.
                            cnct.DoStart();
                            if (cnct.Status == DeviceStatus.RUNNING)
                            {
                                autoStartConnectors.Remove(cnct);
                                cnct.IsEnabled = true;
                            }
                        }
                    }

                    // The timer is re-armed only while work remains. When the queue is empty the
                    // status is cleared and reloading is allowed again.
                    if (autoStartConnectors.Count > 0)
                    {
                        autoStartTimer.Change(Settings.AutoStartInterval * 1000, Timeout.Infinite);
                    }
                    else
                    {
                        lblStatus.Content = "";
                        btnReloadIntegrations.IsEnabled = true;
                    }

                }
                catch (Exception ex)
                {
                    WriteOut("Exception in AutoStartTimer_Elapsed:");
                    WriteOut(ex);
                    if (autoStartTimer != null)
                    {
                        // After an exception the timer is parked, so no further auto-start
                        // attempts happen.
                        autoStartTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            });
        }

        /// <summary>
        /// Calls DoStop on every connector, then polls their status until none is STOPPING. It
        /// polls at most 150 times, 200 ms apart, which is about 30 seconds. The loop uses
        /// Thread.Sleep, so the calling thread is blocked while it waits. When onClose is true the
        /// wait cursor is left in place.
        /// </summary>
        private void StopConnectors(bool onClose = false)
        {
            Dispatcher.Invoke(() =>
            {
                Cursor = Cursors.Wait;
            });

            try
            {
                foreach (ConnectorUC child in splConnectors.Children)
                {
                    child.DoStop();
                }

                WriteOut("All connectors have had stop triggered.");

                bool anyStopping = true;
                int maxWaits = 150;
                int waits = 0;
                while (anyStopping && waits++ < maxWaits)
                {
                    anyStopping = false;
                    foreach (ConnectorUC child in splConnectors.Children)
                    {
                        if (child.Status == DeviceStatus.STOPPING)
                        {
                            anyStopping = true;
                            break;
                        }
                    }

                    if (anyStopping)
                    {
                        Thread.Sleep(200);
                    }
                }

                if (waits >= maxWaits)
                {
                    WriteOut("Connectors timed out while stopping");
                }
            }
            catch (Exception ex)
            {
                WriteOut("Exception in StopConnectors():");
                WriteOut(ex);
                MessageBox.Show(ex.Message, "Exception in StopConnectors()", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                if (!onClose)
                {
                    Dispatcher.Invoke(() =>
                    {
                        Cursor = Cursors.Arrow;
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds the connector list from the integrations returned for the organization. It
        /// refuses to run while any connector is starting, running or stopping, so live connectors
        /// are never discarded.
        /// </summary>
        private void LoadIntegrations()
        {
            try
            {
                foreach (ConnectorUC child in splConnectors.Children)
                {
                    if (child.Status == DeviceStatus.STARTING || child.Status == DeviceStatus.RUNNING || child.Status == DeviceStatus.STOPPING)
                    {
                        MessageBox.Show("At least one connector is still running!");
                        return;
                    }
                }

                // OrganizationSys must parse as an int. A value such as "abc" only logs "No OrgSys
                // found." and leaves the existing connectors in place.
                if (int.TryParse(Settings.OrganizationSys, out int orgSys))
                {
                    splConnectors.Children.Clear();
                    // LogLevel "4" enables these extra progress messages.
                    if (Settings.LogLevel == "4")
                    {
                        WriteOut("Attempting to load Hardware Integrations for orgSys " + orgSys);
                    }

                    availableIntegrations = BLHardwareIntegration.LoadHardwareIntegrationsSummary(orgSys, false);
                    if (Settings.LogLevel == "4" && availableIntegrations.Count == 0)
                    {
                        WriteOut("No Integrations returned.");
                    }

                    foreach (HardwareIntegrationSummary availableIntegration in availableIntegrations)
                    {
                        // Inactive or unsupported integrations are skipped silently, but the
                        // summary log below still lists every returned name.
                        if (availableIntegration.IsActive && ConnectorUC.IsIntegrationSupported(availableIntegration.DeviceName))
                        {
                            ConnectorUC connectorUC = new ConnectorUC(availableIntegration, Settings);
                            // Routes each connector's messages into this window's log.
                            connectorUC.WriteOutUC += (s, args) => WriteOut(args.Message);
                            splConnectors.Children.Add(connectorUC);
                        }
                    }

                    if (Settings.LogLevel == "4")
                    {
                        WriteOut("Successfully loaded Hardware Integrations for orgSys " + orgSys + ": " + string.Join(", ", availableIntegrations.Select(integration => integration.IntegrationName)));
                    }
                }
                else
                {
                    WriteOut("No OrgSys found.");
                }
            }
            catch (Exception ex)
            {
                WriteOut("Exception in LoadIntegrations():");
                WriteOut(ex);
                MessageBox.Show(ex.Message, "Exception in LoadIntegrations()", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            OpenLoginDialog();
        }

        /// <summary>
        /// Cancels every close request and minimizes the window out of the taskbar instead. The
        /// menu exit path through DoShutDown is the way to end the application.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        private void MenExit_Click(object sender, RoutedEventArgs e)
        {
            DoShutDown();
        }

        /// <summary>
        /// Stops the connectors before saving their flags. Each connector's AutoStart is stored as
        /// "true" or "false" under the key "{IntegrationSys}_Auto", so IntegrationSys 12 is saved
        /// under "12_Auto".
        /// </summary>
        private void DoShutDown()
        {
            StopConnectors(false);
            foreach (ConnectorUC child in splConnectors.Children)
            {
                if (child.AutoStart)
                {
                    Settings.AddOrUpdateAppSetting($"{child.IntegrationSys}_Auto", "true");
                }
                else
                {
                    Settings.AddOrUpdateAppSetting($"{child.IntegrationSys}_Auto", "false");
                }
            }

            Application.Current.Shutdown();
        }

        private void MenSettings_Click(object sender, RoutedEventArgs e)
        {
            // Only a true dialog result triggers a full reload, which stops and rebuilds all
            // connectors. Cancelling leaves everything as it was.
            SettingsDialog settingsDialog = new SettingsDialog(Settings);
            bool? result = settingsDialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                DoWindowLoadAsync();
                return;
            }
        }

        private void MenLogin_Click(object sender, RoutedEventArgs e)
        {
            OpenLoginDialog();
        }

        private void OpenLoginDialog()
        {
            LoginDialog loginDialog = new LoginDialog(Settings);
            bool? result = loginDialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                DoWindowLoadAsync();
                return;
            }
        }

        private void MenShowAgent_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
        }

        private void MenShutDown_Click(object sender, RoutedEventArgs e)
        {
            DoShutDown();
        }

        private void BtnReloadIntegrations_Click(object sender, RoutedEventArgs e)
        {
            LoadIntegrations();
        }

        /// <summary>
        /// Writes to the log file only once LogFilePath is set, creating the listener on first use.
        /// If the file write throws, the message goes to the console instead, and every message is
        /// also written to the console.
        /// </summary>
        public void WriteOut(string message)
        {
            if (!string.IsNullOrWhiteSpace(LogFilePath))
            {
                try
                {
                    if (listener == null)
                    {
                        InitListener(LogFilePath, logFileSize, logPiecesCount);
                    }
                    listener.WriteLine(message);
                }
                catch (Exception)
                {
                    Console.WriteLine($"[{DateTime.Now.ToString()}] {message}");
                }
            }
            Console.WriteLine($"[{DateTime.Now.ToString()}] {message}");
        }

        /// <summary>
        /// Exception version of WriteOut, with the same lazy listener set-up. The console copy uses
        /// ToStringRecursive.
        /// </summary>
        public void WriteOut(Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(LogFilePath))
            {
                try
                {
                    if (listener == null)
                    {
                        InitListener(LogFilePath, logFileSize, logPiecesCount);
                    }
                    listener.WriteLine(ex);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToStringRecursive());
                }
            }
            Console.WriteLine(ex.ToStringRecursive());
        }

        /// <summary>
        /// Closes and removes any existing listener and source before creating new ones, so only
        /// one log writer is active. Messages go to admin.log inside filePath, and the folder is
        /// created if it is missing.
        /// </summary>
        public void InitListener(string filePath, int maxFileSize = logFileSize, int maxFileCount = 5)
        {
            if (listener != null && source != null)
            {
                source.Listeners.Remove(listener);
                listener.Close();
                listener = null;
                source.Close();
                source = null;
            }

            source = new TraceSource("SOLTALIX Connector");
            string path = System.IO.Path.Combine(filePath, "admin.log");
            if (!System.IO.Directory.Exists(filePath))
            {
                System.IO.Directory.CreateDirectory(filePath);
            }

            listener = new TextLogWriterTraceListener(path, Process.GetCurrentProcess().ProcessName);
            // Each entry also records the thread id, the time and the call stack.
            listener.TraceOutputOptions = TraceOptions.ThreadId | TraceOptions.DateTime | TraceOptions.Callstack;
            listener.MaxFileSize = maxFileSize;
            listener.PiecesCount = maxFileCount;
            source.Listeners.Add(listener);
            listener.WriteLine($"************** Set Working File '{listener.FileName}' with max size= {listener.MaxFileSize} **************");
        }

        private void MenMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Any failure to open the configured log path is shown as "File Not Found".
        /// </summary>
        private void MenOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(Settings.LogFilePath);
            }
            catch (Exception)
            {
                MessageBox.Show("File Not Found");
            }
        }
    }
}
