/*
 * Drives a Windows hosted Wi-Fi network with Internet Connection Sharing from a WPF window, and
 * handles its settings, themes, language, tray menu and toast notifications. Slow work runs on
 * short-lived threads: connection discovery, update checks, and starting or stopping sharing.
 * Those threads read and change controls only through Dispatcher.Invoke. StartBtn_Click is the
 * single toggle: StartSharing calls Start, StopSharing calls Stop, and the static _isStarted flag
 * records the result. Station join and leave events keep _clients in step with the grid, using the
 * OS ARP table to resolve each MAC to an IP and host name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace Share_Evil
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by every notification so only one PushNotification window is built at a time,
        /// even when several threads call ShowPushNotification through the dispatcher.
        /// </summary>
        private static readonly object Locker = new object();
        /// <summary>
        /// Static, and written only inside dispatcher callbacks after a start or stop succeeds, so
        /// StartBtn_Click can read it on the UI thread to choose between starting and stopping.
        /// </summary>
        private static bool _isStarted;
        /// <summary>
        /// Last theme applied through SelectTheme; SaveBtn_Click writes it to settings as the saved
        /// theme URI.
        /// </summary>
        private Uri _themeUri;
        /// <summary>
        /// Re-entrancy guard for SelectTheme; it is true only while a theme dictionary is being
        /// applied.
        /// </summary>
        private bool _returnFromEventHandler;

        private readonly WlanManager _wlanManager = new WlanManager();
        private readonly IcsManager _icsManager = new IcsManager();
        /// <summary>
        /// Not observable, so every change must be followed by a grid refresh or an ItemsSource
        /// reset on the UI thread.
        /// </summary>
        private readonly List<Client> _clients = new List<Client>();

        /// <summary>
        /// GetIpNetTable returns the IPv4 ARP table: a 32-bit entry count followed by contiguous
        /// MIB_IPNETROW records.
        /// </summary>
        [DllImport("IpHlpApi.dll", EntryPoint = "GetIpNetTable")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int GetIpNetTable(IntPtr pIpNetTable, [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);

        private static string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public MainWindow()
        {
            InitializeComponent();
            // InitializeUI needs the XAML-created controls, so it must run after
            // InitializeComponent.
            InitializeUI();
        }

        /// <summary>
        /// Keeps the language combo in sync with App.Language: only the item whose Tag culture
        /// equals the current culture is marked selected.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs e)
        {
            CultureInfo currentLanguage = App.Language;
            foreach (ListBoxItem item in LangCmb.Items)
            {
                CultureInfo language = item.Tag as CultureInfo;
                item.IsSelected = language != null && language.Equals(currentLanguage);
            }
        }

        /// <summary>
        /// Switches the app language to the culture stored in the item's Tag; a null or
        /// non-ListBoxItem sender, or an item without a culture Tag, changes nothing.
        /// </summary>
        private static void ChangeLanguageClick(object sender, EventArgs e)
        {
            ListBoxItem item = sender as ListBoxItem;
            if (item == null)
                return;
            CultureInfo language = item.Tag as CultureInfo;
            if (language == null)
                return;
            App.Language = language;
        }

        /// <summary>
        /// Runs on a worker thread, so every control change is marshalled with Dispatcher.Invoke
        /// while the connection enumeration itself stays off the UI thread. The controls are
        /// disabled first and re-enabled only at the end, so the user cannot start sharing against
        /// a half-filled list.
        /// </summary>
        private void RefreshConnections()
        {
            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                SharingConn.IsEnabled = false;
                HomeConn.IsEnabled = false;
                StartBtn.IsEnabled = false;
                StartBtn.Content = "Refreshing connections...";
                SharingConn.Items.Clear();
                HomeConn.Items.Clear();
            }));

            // Only connections that are both connected and supported are offered as the shared
            // (upstream) source.
            foreach (IcsConnection connection in _icsManager.Connections.Where(connection => connection.IsConnected && connection.IsSupported))
            {
                Dispatcher.Invoke(new MethodInvoker(() => SharingConn.Items.Add(connection)));
            }

            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    // The virtual adapter may not exist yet; any failure is logged and leaves the
                    // home list empty, and StartSharing tries again after the hosted network is
                    // up.
                    NetworkInterface virtualConnection = _icsManager.GetVirtualConnection();
                    if (virtualConnection != null)
                        HomeConn.Items.Add(virtualConnection.Name);
                }
                catch (Exception ex)
                {
                    DebugUtils.PrintLog("MainWindow", ex.Message, 150, "RefreshConnections");
                }

                // Preselects the first entry of each list so that a start with default choices has
                // a connection to use.
                if (SharingConn.Items.Count > 0)
                    SharingConn.SelectedIndex = 0;
                if (HomeConn.Items.Count > 0)
                    HomeConn.SelectedIndex = 0;

                SharingConn.IsEnabled = true;
                HomeConn.IsEnabled = true;
                StartBtn.IsEnabled = true;
                // The button caption comes back from the localized resources, replacing the fixed
                // refreshing text.
                StartBtn.Content = Application.Current.Resources["StartBtnLoc"].ToString();
            }));
        }

        private void InitializeUI()
        {
            // Connection discovery runs on its own thread, so the window appears before it
            // finishes; RefreshConnections turns the start button on again when it is done.
            StatusText.Text = Application.Current.Resources["InitializationLoc"].ToString();

            Thread refreshThread = new Thread(RefreshConnections);
            refreshThread.Start();

            // Handlers are attached before any hosted network can be started, so no station event
            // is missed.
            _wlanManager.StationJoin += wlanManager_StationJoin;
            _wlanManager.StationLeave += wlanManager_StationLeave;
            _wlanManager.HostedNetworkStarted += wlanManager_HostedNetworkStarted;
            _wlanManager.HostedNetworkStopped += wlanManager_HostedNetworkStopped;

            OpacitySld.Value = Properties.Settings.Default.Opacity_set;
            AutorunChk.IsChecked = Properties.Settings.Default.Autorun_set;
            AutohideChk.IsChecked = Properties.Settings.Default.Autohide_set;
            AutostartChk.IsChecked = Properties.Settings.Default.Autostart_set;
            // The saved theme is applied before ThemeCmb.SelectedIndex is set; that index change
            // may also reach SelectTheme through ThemeCmb_SelectionChanged.
            SelectTheme(Properties.Settings.Default.ThemeUri_set);
            ThemeCmb.SelectedIndex = Properties.Settings.Default.Theme_set;
            BackgrCmb.SelectedIndex = Properties.Settings.Default.Background_set;
            NotificationsChk.IsChecked = Properties.Settings.Default.Notifications_set;

            // The tray tooltip and popup are separate visual trees, so the theme dictionary is set
            // on each of them as well as on the window.
            App.MkThemeSelector.SetCurrentThemeDictionary(TrayIcon.TrayToolTip, Properties.Settings.Default.ThemeUri_set);
            App.MkThemeSelector.SetCurrentThemeDictionary(TrayIcon.TrayPopup, Properties.Settings.Default.ThemeUri_set);

            App.LanguageChanged += LanguageChanged;
            LangCmb.Items.Clear();
            // Builds one item per available culture, with the culture kept in Tag for
            // ChangeLanguageClick and LanguageChanged; the item equal to the saved culture is the
            // one preselected.
            foreach (CultureInfo language in App.Languages)
            {
                ListBoxItem item = new ListBoxItem
                {
                    Content = language.DisplayName,
                    Tag = language,
                    IsSelected = language.Equals(Properties.Settings.Default.CurLanguage_set)
                };
                if (item.IsSelected)
                    LangCmb.SelectedItem = item;
                LangCmb.Items.Add(item);
            }

            VersLb_val.Content = AssemblyVersion;

            // On first run the window is placed in the bottom-right corner of the primary screen
            // area, and that position is stored. For example, an area of 1920x1040 with a 400x600
            // window gives Left 1520 and Top 440.
            if (Properties.Settings.Default.FirstStart_set)
            {
                // The flag is cleared and saved at once, so a crash later in start-up does not
                // repeat the first-run placement.
                Properties.Settings.Default.FirstStart_set = false;
                Properties.Settings.Default.Save();
                SSID.Text = Properties.Settings.Default.SSID_set;
                Password.Text = Properties.Settings.Default.Pass_set;
                double screenHeight = SystemParameters.FullPrimaryScreenHeight;
                double screenWidth = SystemParameters.FullPrimaryScreenWidth;
                Top = screenHeight - Height;
                Left = screenWidth - Width;
                Properties.Settings.Default.Pos_y = Top;
                Properties.Settings.Default.Pos_x = Left;
                Properties.Settings.Default.Save();
            }
            else
            {
                SSID.Text = Properties.Settings.Default.SSID_set;
                Password.Text = Properties.Settings.Default.Pass_set;
                // Later runs restore the stored position; nothing here checks that it is still on
                // screen.
                Top = Properties.Settings.Default.Pos_y;
                Left = Properties.Settings.Default.Pos_x;
            }

            // The tray menu checkmarks mirror the saved flags; the settings checkboxes were set
            // from the same values above.
            if (Properties.Settings.Default.Autorun_set)
                AutorunMenu.IsChecked = true;
            if (Properties.Settings.Default.Autostart_set)
                AutostartMenu.IsChecked = true;
            if (Properties.Settings.Default.Autohide_set)
                AutohideMenu.IsChecked = true;

            StartBtn.IsEnabled = true;
            StatusText.Text = Application.Current.Resources["ReadyLoc"].ToString();
        }

        private void MailBtn_Click(object sender, RoutedEventArgs e)
        {
            ContactsExp.IsExpanded = false;
            // Each contact button collapses the expander first, then hands the target to the
            // shell, which opens it in its default handler.
            Process.Start("mailto:support@contact.example");
        }

        private void VkDevBtn_Click(object sender, RoutedEventArgs e)
        {
            ContactsExp.IsExpanded = false;
            Process.Start("https://social.example/developer");
        }

        private void VkDesBtn_Click(object sender, RoutedEventArgs e)
        {
            ContactsExp.IsExpanded = false;
            Process.Start("https://social.example/designer");
        }

        private void CommunBtn_Click(object sender, RoutedEventArgs e)
        {
            ContactsExp.IsExpanded = false;
            Process.Start("https://social.example/community");
        }

        private void SiteBtn_Click(object sender, RoutedEventArgs e)
        {
            ContactsExp.IsExpanded = false;
            Process.Start("http://site.example/app");
        }

        private void CheckUpdate()
        {
            Version currentVersion = new Version(AssemblyVersion);
            Version latestVersion;
            currentVersion = new Version(currentVersion.Major, currentVersion.Minor);
            try
            {
                WebClient webClient = new WebClient();
                // The reply is trimmed before parsing; a download failure or text that is not a
                // version lands in the catch, shows a connectivity notice and returns.
                latestVersion = new Version(webClient.DownloadString("https://updates.example/version").Trim());
            }
            catch (Exception ex)
            {
                DebugUtils.PrintLog("MainWindow", ex.Message, 420, "CheckUpdate");
                try
                {
                    Dispatcher.Invoke(new MethodInvoker(() => ShowPushNotification("Check your internet connection!")));
                }
                catch (Exception notifyEx)
                {
                    DebugUtils.PrintLog("MainWindow", notifyEx.Message, 429, "CheckUpdate");
                }
                return;
            }

            int comparison = currentVersion.CompareTo(new Version(latestVersion.Major, latestVersion.Minor));
            if (comparison >= 0)
            {
                try
                {
                    Dispatcher.Invoke(new MethodInvoker(() => ShowPushNotification("Your version is correct!")));
                }
                catch (Exception notifyEx)
                {
                    DebugUtils.PrintLog("MainWindow", notifyEx.Message, 446, "CheckUpdate");
                }
            }
            else if (MessageBox.Show("Found new version!\nDownload it?", "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Process.Start("http://site.example/app");
            }
        }

        private void ChkUpdBtn_Click(object sender, RoutedEventArgs e)
        {
            // Starts the update check on its own thread so the download does not block the window.
            Thread updateThread = new Thread(CheckUpdate);
            updateThread.Start();
        }

        private void ContactsExp_MouseEnter(object sender, MouseEventArgs e)
        {
            ContactsExp.IsExpanded = true;
        }

        private void ContactsExp_MouseLeave(object sender, MouseEventArgs e)
        {
            ContactsExp.IsExpanded = false;
        }

        /// <summary>
        /// Stores the URI for saving, then applies it to this window. If applying the dictionary
        /// leads back here, the flag makes the nested call return at once instead of recursing.
        /// </summary>
        private void SelectTheme(Uri uri)
        {
            if (_returnFromEventHandler)
                return;
            _themeUri = uri;
            _returnFromEventHandler = true;
            App.MkThemeSelector.SetCurrentThemeDictionary(this, uri);
            _returnFromEventHandler = false;
        }

        private void NotificationsChk_Checked(object sender, RoutedEventArgs e)
        {
            // Announces the change only while the settings tab (index 2) is shown, so setting the
            // checkbox at start-up from saved settings stays silent.
            if (TabCtrl.SelectedIndex == 2)
                ShowPushNotification(Application.Current.Resources["NotificationsEnLoc"].ToString());
        }

        private void AutorunChk_Checked(object sender, RoutedEventArgs e)
        {
            // Writes the executable path under the machine-wide Run key; this needs write access
            // to HKLM, and if the key cannot be opened nothing happens.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\", true);
            if (key == null)
                return;
            key.SetValue("Share Evil", Assembly.GetExecutingAssembly().Location);
            key.Close();
        }

        private void AutorunChk_Unchecked(object sender, RoutedEventArgs e)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key == null)
                return;
            // Passing false means a missing value is ignored instead of throwing.
            key.DeleteValue("Share Evil", false);
            key.Close();
        }

        private void OpacitySld_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            MainWnd.Opacity = OpacitySld.Value;
            // The invariant culture keeps a period as the decimal separator in the tooltip, for
            // example "0.85", whatever the UI locale is.
            OpacitySld.ToolTip = OpacitySld.Value.ToString(CultureInfo.InvariantCulture);
        }

        private void LangCmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChangeLanguageClick(LangCmb.SelectedItem, e);
        }

        private void ThemeCmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each theme item carries its relative theme-dictionary path in Tag.
            Uri themeUri = new Uri(((ListBoxItem)ThemeCmb.SelectedItem).Tag.ToString(), UriKind.Relative);
            SelectTheme(themeUri);
        }

        private void DefaultThm_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void BackgrCmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The resource key is the item's text after its first space, trimmed; for example
            // "Item: Night" gives the key "Night". If no brush has that key, the lookup yields
            // null and the grid background is cleared.
            string backgroundKey = BackgrCmb.SelectedItem.ToString().Substring(BackgrCmb.SelectedItem.ToString().IndexOf(" ", StringComparison.Ordinal)).Trim();
            BackGrid.Background = Application.Current.Resources[backgroundKey] as ImageBrush;
        }

        private void DefaultBg_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Nullable checkbox states are copied only when they have a value, so an indeterminate box
        /// keeps the old setting.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (AutorunChk.IsChecked.HasValue)
                Properties.Settings.Default.Autorun_set = AutorunChk.IsChecked.Value;
            if (AutohideChk.IsChecked.HasValue)
                Properties.Settings.Default.Autohide_set = AutohideChk.IsChecked.Value;
            if (AutostartChk.IsChecked.HasValue)
                Properties.Settings.Default.Autostart_set = AutostartChk.IsChecked.Value;
            if (NotificationsChk.IsChecked.HasValue)
                Properties.Settings.Default.Notifications_set = NotificationsChk.IsChecked.Value;

            Properties.Settings.Default.Opacity_set = OpacitySld.Value;
            Properties.Settings.Default.CurLanguage_set = App.Language;
            Properties.Settings.Default.Theme_set = ThemeCmb.SelectedIndex;
            Properties.Settings.Default.Background_set = BackgrCmb.SelectedIndex;
            Properties.Settings.Default.ThemeUri_set = _themeUri;
            Properties.Settings.Default.Save();

            // The tray visuals are re-themed from the value just saved, which keeps them matched
            // to the window.
            App.MkThemeSelector.SetCurrentThemeDictionary(TrayIcon.TrayToolTip, Properties.Settings.Default.ThemeUri_set);
            App.MkThemeSelector.SetCurrentThemeDictionary(TrayIcon.TrayPopup, Properties.Settings.Default.ThemeUri_set);
            ShowPushNotification(Application.Current.Resources["SavedLoc"].ToString());
        }

        /// <summary>
        /// Finds the IPv4 address and host name for a MAC in the ARP table. Both outputs start as
        /// "NONE" and stay so when no row matches or anything throws. If the reverse DNS lookup
        /// throws, IP is already set but hName stays "NONE".
        /// </summary>
        private static void GetHostIp(string MAC, out string IP, out string hName)
        {
            IntPtr table = IntPtr.Zero;
            IP = "NONE";
            hName = "NONE";
            try
            {
                int size = 0;
                // The first call with a null buffer only reports the needed byte size in size; the
                // second call fills the buffer of that size.
                GetIpNetTable(IntPtr.Zero, ref size, false);
                table = Marshal.AllocCoTaskMem(size);
                GetIpNetTable(table, ref size, false);

                int count = Marshal.ReadInt32(table);
                // Rows start right after the 4-byte count, and each row is 24 bytes (two ints,
                // eight MAC bytes, two ints). Row 2 therefore starts 4 + 2 * 24 = 52 bytes into
                // the table.
                IntPtr firstRow = new IntPtr(table.ToInt64() + Marshal.SizeOf(typeof(int)));
                MIB_IPNETROW[] rows = new MIB_IPNETROW[count];
                for (int i = 0; i < count; i++)
                {
                    rows[i] = (MIB_IPNETROW)Marshal.PtrToStructure(
                        new IntPtr(firstRow.ToInt64() + i * Marshal.SizeOf(typeof(MIB_IPNETROW))),
                        typeof(MIB_IPNETROW));
                }

                for (int i = 0; i < count; i++)
                {
                    MIB_IPNETROW row = rows[i];
                    // Only the first six physical-address bytes form the MAC, as upper-case hex
                    // joined by colons, for example "0A:1B:2C:3D:4E:5F". The comparison
                    // lower-cases and trims both sides, so the caller's casing does not matter.
                    string rowMac = row.mac0.ToString("X2") + ":" + row.mac1.ToString("X2") + ":" +
                                    row.mac2.ToString("X2") + ":" + row.mac3.ToString("X2") + ":" +
                                    row.mac4.ToString("X2") + ":" + row.mac5.ToString("X2");
                    if (rowMac.ToLower().Trim() == MAC.ToLower().Trim())
                    {
                        IPAddress address = new IPAddress(BitConverter.GetBytes(rows[i].dwAddr));
                        // The table is freed here and the pointer zeroed, so the cleanup check
                        // after the try does not free it a second time.
                        Marshal.FreeCoTaskMem(table);
                        table = IntPtr.Zero;
                        IP = address.ToString();
                        hName = Dns.GetHostEntry(address) != null ? Dns.GetHostEntry(address).HostName : "Unknown host";
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugUtils.PrintLog("MainWindow", ex.Message, 684, "GetHostIp");
            }
            // Frees the buffer when no row matched or an exception struck before the early return.
            if (table != IntPtr.Zero)
                Marshal.FreeCoTaskMem(table);
        }

        /// <summary>
        /// Raised by WlanManager, not necessarily on the UI thread. A MAC already in _clients is
        /// ignored, so a repeated join does not add a duplicate row.
        /// </summary>
        private void wlanManager_StationJoin(object sender, WlanEventArgs e)
        {
            string IP = string.Empty;
            string hName = string.Empty;

            if (_clients.Any(item => item.MAC == e.MAC))
                return;

            GetHostIp(e.MAC, out IP, out hName);
            // One more lookup is made when the first finds nothing, since the ARP entry or DNS
            // name may not be ready yet; a second miss still adds the client with "NONE" values.
            if (IP == "NONE" || hName == "NONE")
                GetHostIp(e.MAC, out IP, out hName);

            _clients.Add(new Client { IP = IP, Name = hName, MAC = e.MAC, Status = "OK" });

            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                // The list raises no change events, so ItemsSource is cleared and set again to
                // make the grid re-read it.
                ClientsGrid.ItemsSource = null;
                ClientsGrid.ItemsSource = _clients;
                string message = "Connected\nName: " + hName + "\nIP: " + IP;
                ShowPushNotification(message);
            }));
        }

        private void wlanManager_StationLeave(object sender, WlanEventArgs e)
        {
            // A leave event for a MAC that is not tracked is ignored.
            Client client = _clients.Where(cl => cl.MAC == e.MAC).FirstOrDefault();
            if (client == null)
                return;

            _clients.Remove(client);

            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                // The grid still holds the same list object, so a refresh is enough to drop the
                // removed row.
                ClientsGrid.Items.Refresh();
                string message = "Disconnected\nName: " + client.Name + "\nIP: " + client.IP;
                ShowPushNotification(message);
            }));
        }

        private void InfoItm_Click(object sender, RoutedEventArgs e)
        {
            Client client = ClientsGrid.SelectedItem as Client;
            if (client == null)
                return;

            string info = "Name: " + client.Name + "\nIP: " + client.IP + "\nMAC: " + client.MAC;
            // Goes through the dispatcher like the other callers of ShowPushNotification; the
            // double-click handler below reuses this path for the selected row.
            Dispatcher.Invoke(new MethodInvoker(() => ShowPushNotification(info)));
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            InfoItm_Click(sender, e);
        }

        private void wlanManager_HostedNetworkStarted(object sender, EventArgs e)
        {
        }

        private void wlanManager_HostedNetworkStopped(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs on a worker thread started by StartBtn_Click. Control values are read synchronously
        /// on the UI thread first, because Start needs them and the controls cannot be touched from
        /// here.
        /// </summary>
        private void StartSharing()
        {
            string ssid = null;
            string password = null;
            IcsConnection connection = null;

            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                ssid = SSID.Text;
                password = Password.Text;
                connection = SharingConn.SelectedItem as IcsConnection;
            }));

            // On failure the window is shown again (it may have been auto-hidden) and the inputs
            // are re-enabled. Stop then undoes any partly started network or sharing, and
            // _isStarted stays false.
            if (!Start(ssid, password, connection, 16))
            {
                Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    Show();
                    StartBtn.IsEnabled = true;
                    HomeConn.IsEnabled = true;
                    SharingConn.IsEnabled = true;
                    SSID.IsEnabled = true;
                    Password.IsEnabled = true;
                    StatusText.Text = Application.Current.Resources["ErrorLoc"].ToString();
                }));
                Stop();
                return;
            }

            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                StartBtn.IsEnabled = true;
                // The flag is set only after Start has succeeded, so a failed start leaves the
                // next click trying to start again.
                _isStarted = true;
                StatusText.Text = Application.Current.Resources["SharingLoc"].ToString();
                StartBtn.Content = Application.Current.Resources["StopBtnLoc"].ToString();
                StartMenu.Header = Application.Current.Resources["StopBtnLoc"].ToString();

                // Only the values that started successfully are saved, trimmed, as the defaults
                // for the next run; they also go into the tray tooltip.
                Properties.Settings.Default.SSID_set = SSID.Text.Trim();
                Properties.Settings.Default.Pass_set = Password.Text.Trim();
                Properties.Settings.Default.Save();

                string message = "SSID: " + SSID.Text.Trim() + "\nPassword: " + Password.Text.Trim();
                ToolTip.Text = message;
                try
                {
                    ShowPushNotification(message);
                }
                catch (Exception ex)
                {
                    DebugUtils.PrintLog("MainWindow", ex.Message, 843, "StartSharing");
                }
            }));

            // The virtual adapter may appear only after the hosted network starts, so it is added
            // here when the refresh found none.
            if (HomeConn.Items.Count >= 1)
                return;

            try
            {
                NetworkInterface virtualConnection = _icsManager.GetVirtualConnection();
                if (virtualConnection != null)
                    HomeConn.Items.Add(virtualConnection.Name);
            }
            catch (Exception ex)
            {
                DebugUtils.PrintLog("MainWindow", ex.Message, 862, "StartSharing");
            }
        }

        /// <summary>
        /// On failure only the start button comes back and _isStarted stays true, so the next click
        /// tries to stop again with the inputs still locked.
        /// </summary>
        private void StopSharing()
        {
            if (!Stop())
            {
                Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    ShowPushNotification("Stopping error!");
                    StartBtn.IsEnabled = true;
                    StatusText.Text = Application.Current.Resources["ErrorLoc"].ToString();
                }));
                return;
            }

            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                StartBtn.IsEnabled = true;
                HomeConn.IsEnabled = true;
                SharingConn.IsEnabled = true;
                SSID.IsEnabled = true;
                Password.IsEnabled = true;
                _isStarted = false;
                StartBtn.Content = Application.Current.Resources["StartBtnLoc"].ToString();
                StatusText.Text = Application.Current.Resources["ReadyLoc"].ToString();
                StartMenu.Header = Application.Current.Resources["StartBtnLoc"].ToString();
                ToolTip.Text = Application.Current.Resources["ToolTipLoc"].ToString();
            }));
        }

        /// <summary>
        /// Calls Stop first, so any previous hosted network or sharing is torn down before new
        /// settings go in. Every error is reported here, by message box and notification, and
        /// turned into false.
        /// </summary>
        private bool Start(string ssid, string password, IcsConnection connection, int maxClients)
        {
            try
            {
                Stop();

                // The SSID is passed with the value 32 and the password is set as the secondary
                // key; both must be in place before the hosted network starts.
                _wlanManager.SetConnectionSettings(ssid, 32);
                _wlanManager.SetSecondaryKey(password);
                _wlanManager.StartHostedNetwork();

                // The hosted network's adapter GUID is the private side of ICS, and the chosen
                // upstream connection is the public side.
                Guid privateGuid = _wlanManager.HostedNetworkInterfaceGuid;
                // EnableIcs is tried at most twice. The first failure retries at once; the second
                // is logged and rethrown to the outer catch, which returns false.
                bool retried = false;
                while (true)
                {
                    try
                    {
                        _icsManager.EnableIcs(connection.Guid, privateGuid);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (!retried)
                        {
                            retried = true;
                            continue;
                        }
                        DebugUtils.PrintLog("MainWindow", ex.Message, 942, "Start");
                        throw;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                DebugUtils.PrintLog("MainWindow", ex.Message, 956, "Start");
                Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        ShowPushNotification("Adapter is inaccessible!");
                    }
                    catch (Exception notifyEx)
                    {
                        DebugUtils.PrintLog("MainWindow", notifyEx.Message, 968, "Start");
                    }
                }));
                return false;
            }
        }

        /// <summary>
        /// Disables ICS on every connection, but only when sharing is installed, and then stops the
        /// hosted network. Any exception is logged and shown as a notification, and the method
        /// returns false.
        /// </summary>
        private bool Stop()
        {
            try
            {
                if (_icsManager.SharingInstalled)
                    _icsManager.DisableIcsOnAll();
                _wlanManager.StopHostedNetwork();
                return true;
            }
            catch (Exception ex)
            {
                DebugUtils.PrintLog("MainWindow", ex.Message, 993, "Stop");
                Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        ShowPushNotification(ex.Message);
                    }
                    catch
                    {
                    }
                }));
                return false;
            }
        }

        /// <summary>
        /// Keeps SSID length between 1 and 32 and password length between 8 and 64, counting the
        /// untrimmed text. On a failure the field's text is replaced with a prompt and false is
        /// returned, so no start or stop begins.
        /// </summary>
        private bool ValidateFields()
        {
            if (SSID.Text.Length <= 0)
            {
                SSID.Text = "Missing SSID!";
                return false;
            }
            if (SSID.Text.Length > 32)
            {
                SSID.Text = "Missing SSID!";
                return false;
            }
            if (Password.Text.Length < 8)
            {
                Password.Text = "Missing password!";
                return false;
            }
            if (Password.Text.Length > 64)
            {
                Password.Text = "Missing password!";
                return false;
            }
            return true;
        }

        private void SSID_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void Password_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Toggles sharing on _isStarted. The start button stays disabled until StartSharing or
        /// StopSharing re-enables it on the UI thread, which blocks a second click while a worker
        /// is running.
        /// </summary>
        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateFields())
                return;

            StartBtn.IsEnabled = false;
            if (!_isStarted)
            {
                StatusText.Text = Application.Current.Resources["StartingLoc"].ToString();
                HomeConn.IsEnabled = false;
                SharingConn.IsEnabled = false;
                SSID.IsEnabled = false;
                Password.IsEnabled = false;
                // Hiding happens before the start thread runs; StartSharing shows the window again
                // if starting fails.
                if (Properties.Settings.Default.Autohide_set)
                    Hide();
                Thread startThread = new Thread(StartSharing);
                startThread.Start();
                return;
            }

            StatusText.Text = Application.Current.Resources["StoppingLoc"].ToString();
            Thread stopThread = new Thread(StopSharing);
            stopThread.Start();
            // The client list is cleared as soon as a stop is requested, without waiting for
            // StopSharing to finish.
            _clients.Clear();
            ClientsGrid.Items.Refresh();
        }

        private void StartMenu_Click(object sender, RoutedEventArgs e)
        {
            // The header is set to the opposite of the current state before toggling; StartSharing
            // or StopSharing later replaces it with the localized text.
            StartMenu.Header = !_isStarted ? "Stop" : "Start";
            StartBtn_Click(sender, e);
        }

        private void ShowMenu_Click(object sender, RoutedEventArgs e)
        {
            Show();
        }

        /// <summary>
        /// Flips autorun from the checkbox state: it writes or removes the Run value directly,
        /// updates the checkbox and menu check, then saves all settings through SaveBtn_Click.
        /// </summary>
        private void AutorunMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!AutorunChk.IsChecked.Value)
            {
                AutorunChk_Checked(sender, e);
                AutorunChk.IsChecked = true;
                AutorunMenu.IsChecked = true;
            }
            else
            {
                AutorunChk_Unchecked(sender, e);
                AutorunChk.IsChecked = false;
                AutorunMenu.IsChecked = false;
            }
            SaveBtn_Click(sender, e);
        }

        private void ExitMenu_Click(object sender, RoutedEventArgs e)
        {
            // Asks for a stop only when sharing is on; the stop runs on its own thread while the
            // window closes, and MainWnd_Closing requests another stop.
            if (_isStarted)
                StartBtn_Click(sender, e);
            Close();
        }

        private void CheckUpdMenu_Click(object sender, RoutedEventArgs e)
        {
            ChkUpdBtn_Click(sender, e);
        }

        /// <summary>
        /// The new state is chosen from the saved setting, not from the checkbox; SaveBtn_Click
        /// then saves the flipped checkbox, so the setting and menu stay matched.
        /// </summary>
        private void AutostartMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!Properties.Settings.Default.Autostart_set)
            {
                AutostartChk.IsChecked = true;
                AutostartMenu.IsChecked = true;
            }
            else
            {
                AutostartChk.IsChecked = false;
                AutostartMenu.IsChecked = false;
            }
            SaveBtn_Click(sender, e);
        }

        private void AutohideMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!Properties.Settings.Default.Autohide_set)
            {
                AutohideChk.IsChecked = true;
                AutohideMenu.IsChecked = true;
            }
            else
            {
                AutohideChk.IsChecked = false;
                AutohideMenu.IsChecked = false;
            }
            SaveBtn_Click(sender, e);
        }

        /// <summary>
        /// Shows a toast only when notifications are checked; a null (indeterminate) state counts
        /// as off. It touches WPF windows, so callers off the UI thread go through the dispatcher.
        /// </summary>
        private void ShowPushNotification(string message)
        {
            lock (Locker)
            {
                if (NotificationsChk.IsChecked != true)
                    return;

                try
                {
                    PushNotification notification = new PushNotification();
                    Uri themeUri = Properties.Settings.Default.ThemeUri_set;
                    App.MkThemeSelector.SetCurrentThemeDictionary(notification, themeUri);
                    notification.Topmost = true;
                    notification.ShowInTaskbar = false;
                    notification.ShowActivated = false;
                    notification.MessageLb.Content = message;
                    // The toast slides to 70 pixels left of the right screen edge; for example, a
                    // 1920-wide screen and a 300-wide toast give 1920 - 300 - 70 = 1550. All three
                    // slide animations share that value.
                    double left = SystemParameters.FullPrimaryScreenWidth - notification.Width - 70;
                    notification.Slide.To = left;
                    notification.USlide.From = left;
                    notification.UUSlide.From = left;
                    notification.Show();
                }
                catch (Exception ex)
                {
                    DebugUtils.PrintLog("MainWindow", ex.Message, 1197, "ShowPushNotification");
                }
            }
        }

        /// <summary>
        /// With autostart on, the saved SSID and password are restored and the normal start path
        /// runs once the start button has loaded; the window is hidden if auto-hide is set.
        /// </summary>
        private void StartBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (!Properties.Settings.Default.Autostart_set)
                return;

            SSID.Text = Properties.Settings.Default.SSID_set;
            Password.Text = Properties.Settings.Default.Pass_set;
            StartBtn_Click(sender, e);
            if (Properties.Settings.Default.Autohide_set)
                Hide();
        }

        private void MainWnd_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // The stop runs on a separate thread so closing is not held up; any exception from
                // creating or starting the thread is swallowed.
                Thread stopThread = new Thread(StopSharing);
                stopThread.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Row model for ClientsGrid; Status is set to "OK" when a station joins.
        /// </summary>
        private class Client
        {
            public string IP { get; set; }
            public string MAC { get; set; }
            public string Name { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Mirrors the native ARP row layout: interface index, physical address length, an 8-byte
        /// physical address, the IPv4 address and the entry type. Field order and sizes must match
        /// for PtrToStructure and the 24-byte stride used in GetHostIp.
        /// </summary>
        private struct MIB_IPNETROW
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwIndex;
            [MarshalAs(UnmanagedType.U4)]
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac0;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac1;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac2;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac3;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac4;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac5;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac6;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac7;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }
    }
}
