/*
 * Keeps a tray-resident window that reports the current screen layout to a server. On load it
 * makes a Logs folder, runs the setup wizard when mw-settings.json is missing, reads that JSON
 * into both a Settings object and a certificate object, and starts monitoring. Run() then sends
 * the screen list once and again every 30 seconds; SendMonitorInfo serializes what GetMonitors
 * gathered and posts it under the base URL held in _url. The Settings tab checks a URL by
 * requesting its /viewer/ page, writes the JSON and the Run-key autostart entry, then reloads
 * _url. Closing the window only minimizes it unless _closeForm was set first.
 */
namespace MultiMonitorHelper
{
    public partial class main : System.Windows.Forms.Form
    {
        /// <summary>
        /// Probe address built by checkURL from the entered URL's host and port; it is read only
        /// inside checkURL.
        /// </summary>
        private string pacs_url = "";
        /// <summary>
        /// Base URL from the settings file, stored in the form GetSettings produces, ending in
        /// "/viewer/". Run refuses to start while it is empty, and SendMonitorInfo appends the API
        /// path to it.
        /// </summary>
        private string _url = "";
        private Model _model;
        /// <summary>
        /// Screen list rebuilt by each GetMonitors call and read by SendMonitorInfo; it stays null
        /// until the first GetMonitors call.
        /// </summary>
        private System.Collections.Generic.List<DisplayProp> _disProps;
        private ConnectorNetwork.ConnectorNetwork _con;
        private ConnectorNetwork.Info.Cert _infoCert;
        /// <summary>
        /// Close mode read by main_FormClosing: 0 means closing only minimizes, 1 is a quit from
        /// the menu or the Exit button, 2 is a cancelled wizard, 3 is set when the Windows session
        /// ends.
        /// </summary>
        private int _closeForm;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Set after a failed send so that a run of failures logs one error, and the next success
        /// logs one recovery line.
        /// </summary>
        private bool _timerError;
        /// <summary>
        /// Rebuilt by getCertSettings and handed back as _infoCert; checkURL may overwrite its path
        /// with the browsed pfx file.
        /// </summary>
        private ConnectorNetwork.Info.Cert ce = new ConnectorNetwork.Info.Cert();

        public main()
        {
            InitializeComponent();
        }

        #region "App Events"

        private void main_Load(object sender, System.EventArgs e)
        {
            notifyIcon1.Visible = true;
            lnk_url.Text = "";

            // Set correct location...
            string _baseDir = System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

            // The log folder must exist before the first WriteLog call below.
            _model = new Model();
            _model.LogPath = System.IO.Path.Combine(_baseDir, "Logs");
            if (System.IO.Directory.Exists(_model.LogPath) == false)
            {
                System.IO.Directory.CreateDirectory(_model.LogPath);
            }

            // No settings file means first use, so the wizard runs with this window hidden. Any
            // result but OK sets mode 2 and closes, which skips the FormClosing minimize path.
            if (System.IO.File.Exists(SettingsPath) == false)
            {
                this.Visible = false;
                var twn = new wizard();
                var dr = twn.ShowDialog();
                if (System.Enum.GetName(typeof(System.Windows.Forms.DialogResult), dr) != "OK")
                {
                    _closeForm = 2;
                    Close();
                    return;
                }
                System.Windows.Forms.MessageBox.Show("Multi-Monitor Helper Wizard is completed.", "Multi-Monitor Helper Wizard");
            }

            // getCertSettings and SetSettings both read mw-settings.json, so they must run after
            // the wizard has had the chance to create it.
            _con = new ConnectorNetwork.ConnectorNetwork();

            //Current Cert settings
            _infoCert = getCertSettings();
            _url = _infoCert.url; //Get PACS URL from the mw-settings.json

            SetSettings();
            cb_autoRun.Checked = GetAutoRunEnabled();

            // Marks a session end as a real close, so FormClosing no longer cancels it.
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            // Pinning minimum and maximum to the current size keeps the window from being resized.
            this.MaximumSize = this.Size;
            this.MinimumSize = this.Size;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;

            // When the form is not visible here, as after the wizard branch hid it, it is restored
            // so the user sees it; otherwise it starts minimized and, through main_SizeChanged,
            // off the taskbar.
            if (!(this.Visible))
            {
                this.WindowState = System.Windows.Forms.FormWindowState.Normal;
                this.Visible = true;
            }

            _model.WriteLog("Application is started.", false, true);
            lb_version.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // The button starts as "Start", so this call takes the start branch and begins
            // monitoring at once when a URL is configured.
            Run();
        }

        /// <summary>
        /// Called every 30 seconds while running. A result is counted as success when the returned
        /// text contains "200". An empty string, which SendMonitorInfo returns for no screens, no
        /// device id or an exception, counts as failure.
        /// </summary>
        private void timer_tick(object sender, System.EventArgs e)
        {
            try
            {
                GetMonitors();
                string strResult = SendMonitorInfo();

                if (strResult.Contains("200"))
                {
                    if (_timerError == true)
                    {
                        _timerError = false;
                        _model.WriteLog("Monitor information sent successfully.", false, true);
                    }

                    // A successful send also restarts the model if it is not running.
                    if (_model.Running == false)
                    {
                        _model.Start();
                    }
                }
                else
                {
                    if (_timerError == false)
                    {
                        _timerError = true;
                        _model.WriteLog("Error: Failed to send Monitor information. ", true, true);
                        _model.WriteLog("Message: " + strResult, true, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _model.WriteLog("Error: Failed to send Monitor information. ", true, true);
                _model.WriteLog("Error Message :" + ex.Message, true, true);
            }
        }

        private void btn_run_Click(object sender, System.EventArgs e)
        {
            Run();
        }

        /// <summary>
        /// Toggles on the button's text: "Start" begins monitoring and "Stop" ends it. The button,
        /// the tray menu item, the Settings tab's enabled state and the status label all change
        /// together.
        /// </summary>
        private void Run()
        {
            if (btn_run.Text == "Start")
            {
                try
                {
                    // Without a URL, monitoring does not start; the window is restored on the
                    // Settings tab so the user can enter one.
                    if (string.IsNullOrEmpty(_url))
                    {
                        _model.WriteLog("Error: PACS URL is incorrect.", true, true);
                        tab_Main.SelectTab(tab_setting);
                        this.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        return;
                    }

                    // Sends once right away, because the timer's first tick comes only after a
                    // full interval.
                    GetMonitors();
                    SendMonitorInfo();

                    // A new timer is made on each start; the stop branch disables and disposes it.
                    _timer = new System.Windows.Forms.Timer();
                    _timer.Interval = 30000;
                    _timer.Tick += timer_tick;
                    _timer.Enabled = true;

                    btn_run.Text = "Stop";
                    runRToolStripMenuItem.Text = "Stop";
                    _model.WriteLog("Application started monitoring process.", false, true);
                    _model.Start();

                    // Settings stay locked while monitoring and are unlocked by the stop branch.
                    tab_setting.Enabled = false;
                    lb_status.Text = "Running";
                    lb_status.ForeColor = System.Drawing.Color.Green;
                }
                catch (System.Exception ex)
                {
                    _model.WriteLog("Run Error. Message : " + ex.Message, true, true);
                }
            }
            else
            {
                try
                {
                    // This branch assumes a timer exists from an earlier start.
                    _timer.Enabled = false;
                    _timer.Dispose();
                    btn_run.Text = "Start";
                    runRToolStripMenuItem.Text = "Start";
                    _model.Stop();
                    _model.WriteLog("Application stopped monitoring process.", false, true);
                    tab_setting.Enabled = true;

                    lb_status.Text = "Stopped";
                    lb_status.ForeColor = System.Drawing.Color.Red;
                }
                catch (System.Exception ex)
                {
                    _model.WriteLog("Error: Failed to stop monitoring process." + ex.Message, true, true);
                    _model.WriteLog("Error Message : " + ex.Message, true, true);
                }
            }
        }

        private void tab_Main_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The log view is reloaded each time the Log tab is selected, so it shows lines
            // written since the last visit.
            if (tab_Main.SelectedTab.Name == "tab_log")
            {
                logload();
            }
        }

        private string SendMonitorInfo()
        {
            try
            {
                string strResult = "";

                // Needs GetMonitors to have run first; with no screens nothing is sent.
                if (_disProps.Count < 1)
                {
                    return strResult;
                }

                string strDeviceId = Model.Getid();

                // The literal "Unknown" is treated the same as a missing device id.
                if (string.IsNullOrEmpty(strDeviceId) || strDeviceId == "Unknown")
                {
                    return strResult;
                }

                string strMonitorJson = Newtonsoft.Json.JsonConvert.SerializeObject(_disProps);

                strResult = _con.MonitorAddPutRequest(_url + "api/monitors/update", strMonitorJson, strDeviceId, System.Environment.MachineName + "\\" + System.Environment.UserName, _infoCert).Result;

                return strResult;
            }
            catch (System.Exception ex)
            {
                // Only the inner exception is logged; when there is none the message ends empty.
                _model.WriteLog("SendMonitorInfo Error. Message : " + ex.InnerException?.ToString(), true, true);
                return "";
            }
        }

        /// <summary>
        /// Obtain information about the currently connected monitor
        /// </summary>
        private void GetMonitors()
        {
            _disProps = new System.Collections.Generic.List<DisplayProp>();
            int i = 1;
            // Numbers screens from 1 in the order Screen.AllScreens returns them. Bounds use
            // virtual-screen coordinates, so Left or Top can be negative for a screen placed left
            // of or above the primary one.
            foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
            {
                string strName = "";
                // Three trims reduce a device name such as "\\.\DISPLAY1" to "DISPLAY1": the first
                // removes the leading "\\", the second the ".", the third the remaining "\".
                strName = s.DeviceName.Trim('\\');
                strName = strName.Trim('.');
                strName = strName.Trim('\\');

                DisplayProp p = new DisplayProp();
                p.No = i;
                p.Name = strName;
                p.Top = s.Bounds.Y;
                p.Left = s.Bounds.X;
                p.Height = s.Bounds.Height;
                p.Width = s.Bounds.Width;
                // Sent as the lower-case text "true" or "false", not as a JSON boolean.
                p.IsPrimary = s.Primary.ToString().ToLower();

                _disProps.Add(p);
                i += 1;
            }
        }

        /// <summary>
        /// Confirm if the app is enabled as an auto-start app on login
        /// </summary>
        /// <returns></returns>
        private bool GetAutoRunEnabled()
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
            {
                // Autostart counts as enabled when the MultiMonitorHelper value exists in the
                // current user's Run key, whatever its content; a missing key gives false.
                return key?.GetValue("MultiMonitorHelper") != null;
            }
        }

        /// <summary>
        /// Set the app as an auto-start app on login
        /// </summary>
        /// <param name="enabled"></param>
        private void SetAutoRunEnabled(bool enabled)
        {
            if (enabled)
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The path is quoted so that Windows can launch it even when it contains
                    // spaces.
                    key.SetValue("MultiMonitorHelper", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                }
            }
            else
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // Passing false means disabling when no value exists does nothing instead of
                    // throwing.
                    key.DeleteValue("MultiMonitorHelper", false);
                }
            }
        }

        private void logload()
        {
            // Number of days before today to include: Today gives 0, 3 Days gives 2, 7 Days gives
            // 6.
            int _days = 0;

            if (rb_today.Checked)
                _days = 0;
            if (rb_3days.Checked)
                _days = 2;
            if (rb_7days.Checked)
                _days = 6;

            // Daily files are named yyyyMMdd.log in the Logs folder under the startup path.
            var strPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Logs") + System.IO.Path.DirectorySeparatorChar;
            string strFileName = "";
            rtxt_log.Text = "";

            // Counts down from the oldest day, so for 3 Days i runs 2, 1, 0 and the files for two
            // days ago, yesterday and today appear in date order; missing days are skipped.
            for (int i = _days; i >= 0; i += -1)
            {
                System.DateTime d = System.DateTime.Now;
                d = d.AddDays(-i);
                strFileName = d.ToString("yyyyMMdd") + ".log";

                if (System.IO.File.Exists(strPath + strFileName))
                {
                    var _reader = new System.IO.StreamReader(strPath + strFileName);
                    while (_reader.EndOfStream == false)
                    {
                        string strLine = _reader.ReadLine();

                        // The checks run in order and the last match wins, so a line containing
                        // both "Error" and "started" is shown green. No branch resets the color,
                        // so a line that matches none of them keeps the color set for an earlier
                        // line.
                        if (strLine.Contains("Error"))
                        {
                            rtxt_log.SelectionColor = System.Drawing.Color.Red;
                        }

                        if (strLine.Contains("Nothing"))
                        {
                            rtxt_log.SelectionColor = System.Drawing.Color.Gold;
                        }

                        if (strLine.Contains("started"))
                        {
                            rtxt_log.SelectionColor = System.Drawing.Color.Green;
                        }

                        if (strLine.Contains("stopped"))
                        {
                            rtxt_log.SelectionColor = System.Drawing.Color.Green;
                        }

                        // Appending through SelectedText inserts at the caret, so the color chosen
                        // above applies to this line.
                        rtxt_log.SelectedText += strLine + System.Environment.NewLine;
                    }
                    _reader.Close();
                }
            }
        }

        /// <summary>
        /// Fills the controls from the settings file. An empty url leaves the URL box and link as
        /// they were, and setting the checkbox triggers chk_ClientCert_CheckedChanged, which
        /// enables the certificate controls to match.
        /// </summary>
        private void SetSettings()
        {
            if (System.IO.File.Exists(SettingsPath) == false) return;

            Settings s = Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>(System.IO.File.ReadAllText(SettingsPath));

            if (string.IsNullOrEmpty(s.url) == false)
            {
                txt_url.Text = s.url;
            }

            if (string.IsNullOrEmpty(s.url) == false)
            {
                lnk_url.Text = s.url;
            }

            //Client cert
            chk_ClientCert.Checked = s.isClientCert;
            txt_pfxPass.Text = ConnectorNetwork.Info.Cert.readPS(s.certps);

            txt_id.Text = Model.Getid();
        }

        /// <summary>
        /// Reads the same JSON as SetSettings but into the certificate type. The path it holds is
        /// replaced by the file "ce" under the startup folder; with no settings file, a fresh
        /// object is returned.
        /// </summary>
        private ConnectorNetwork.Info.Cert getCertSettings()
        {
            ce = new ConnectorNetwork.Info.Cert();

            if (System.IO.File.Exists(SettingsPath) == true)
            {
                ce = Newtonsoft.Json.JsonConvert.DeserializeObject<ConnectorNetwork.Info.Cert>(System.IO.File.ReadAllText(SettingsPath));
                ce.path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "ce");
            }

            return ce;
        }

        private string SettingsPath => System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "mw-settings.json");

        public static bool IsUrl(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            return System.Text.RegularExpressions.Regex.IsMatch(input, @"^s?https?://[-_.!~*'()a-zA-Z0-9;/?:@&=+$,%#]+$");
        }

        /// <summary>
        /// Checks the URL entered on the Settings tab by requesting its /viewer/ page and returns
        /// true only on HTTP 200. HTTPS needs a DNS host name and may send a pfx client
        /// certificate; HTTP needs an IPv4 address or localhost. Any other text returns false.
        /// </summary>
        private bool checkURL(string url)
        {
            if (url.Contains("https://"))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate = null;

                // A browsed path takes precedence over the stored copy path.
                if (string.IsNullOrEmpty(txt_pfxPath.Text) == false)
                {
                    ce.path = txt_pfxPath.Text;
                }

                // A certificate is loaded only when the box is checked and a path is known. A
                // missing file or a load failure, such as a wrong password, shows a message and
                // fails the check.
                if (chk_ClientCert.Checked == true && string.IsNullOrEmpty(ce.path) == false)
                {
                    try
                    {
                        if (System.IO.File.Exists(ce.path) == true)
                        {
                            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags flags;
                            // MachineKeySet keeps the private key in the machine key store, not
                            // the user's.
                            flags = System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet;
                            clientCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(ConnectorNetwork.Info.Cert.readFL(ce.path), txt_pfxPass.Text, flags);
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("pfx file not found.");
                            return false;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                        return false;
                    }
                }

                System.Uri destinationUri;
                bool checkUriResult = System.Uri.TryCreate(url, System.UriKind.Absolute, out destinationUri);

                if (checkUriResult == false) return false;

                try
                {
                    // An HTTPS address given as an IP literal is rejected here.
                    if (destinationUri.HostNameType != System.UriHostNameType.Dns) return false;

                    pacs_url = "https://" + destinationUri.Host + ":" + destinationUri.Port + "/viewer/";

                    using (var handler = new System.Net.Http.WebRequestHandler())
                    using (var client = new System.Net.Http.HttpClient(handler))
                    {
                        if (clientCertificate != null)
                        {
                            handler.ClientCertificates.Add(clientCertificate);
                        }

                        // Enable decompression
                        if (handler.SupportsAutomaticDecompression)
                        {
                            handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                        }

                        // Add headers
                        client.DefaultRequestHeaders.Add("User-Agent", "SMMH/1.0");

                        var responseMessage = client.GetAsync(pacs_url).Result;

                        // Only 200 passes; 403 also shows a message, and other codes or request
                        // exceptions fail quietly.
                        if (responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            return true;
                        }
                        else if (responseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            System.Windows.Forms.MessageBox.Show("error 403.");
                            return false;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch (System.Exception)
                {
                    return false;
                }
            }

            if (url.Contains("http://"))
            {
                System.Uri destinationUri;
                bool checkUriResult = System.Uri.TryCreate(url, System.UriKind.Absolute, out destinationUri);
                if (checkUriResult == false) return false;
                try
                {
                    if (destinationUri.HostNameType != System.UriHostNameType.IPv4 && destinationUri.Host.ToLower() != "localhost") return false;

                    pacs_url = "http://" + destinationUri.Host + ":" + destinationUri.Port + "/viewer/";
                    using (var handler = new System.Net.Http.WebRequestHandler())
                    {
                        using (var client = new System.Net.Http.HttpClient(handler))
                        {
                            // Enable decompression
                            if (handler.SupportsAutomaticDecompression)
                            {
                                handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                            }

                            // Add headers
                            client.DefaultRequestHeaders.Add("User-Agent", "SMMH/1.0");

                            var responseMessage = client.GetAsync(pacs_url).Result;

                            if (responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                return true;
                            }
                            else if (responseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                System.Windows.Forms.MessageBox.Show("error 403.");
                                return false;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Allocates an array the size of the file and fills it with one Read call.
        /// </summary>
        private byte[] ReadFileAsBytes(string fileName)
        {
            using (var fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                var fileContents = new byte[(int)fileStream.Length];
                fileStream.Read(fileContents, 0, fileContents.Length);
                return fileContents;
            }
        }

        #endregion

        #region "Windows forms Control Events"

        /// <summary>
        /// Shared by the URL, pfx path and password boxes; since the body is empty, editing them
        /// changes nothing until Save.
        /// </summary>
        private void txt_url_TextChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Button-Pfx-Password-Show-Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_pfxPassShow_Click(object sender, System.EventArgs e)
        {
            // The button's own text holds the state: "Show" reveals the password, "Hide" masks it
            // again.
            if (btn_pfxPassShow.Text == "Show")
            {
                txt_pfxPass.UseSystemPasswordChar = false;
                btn_pfxPassShow.Text = "Hide";
            }
            else
            {
                txt_pfxPass.UseSystemPasswordChar = true;
                btn_pfxPassShow.Text = "Show";
            }
        }

        /// <summary>
        /// Button PFX - browse - Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_pfx_browse_Click(object sender, System.EventArgs e)
        {
            var opFileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = "Select Pfx File.",
                Filter = "PFX File|*.pfx|All File (*.*)|*.*"
            };

            // A cancelled dialog leaves the current path unchanged.
            if (opFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txt_pfxPath.Text = opFileDialog.FileName;
            }
        }

        /// <summary>
        /// Order matters: the URL is checked before anything is written, and _infoCert and _url are
        /// reloaded from the new file before monitoring restarts or the extra send runs. An
        /// existing browsed pfx file is passed to saveFL with a "ce" file under the base directory
        /// as the second argument.
        /// </summary>
        private void btn_save_Click(object sender, System.EventArgs e)
        {
            //Confirm PACS URL
            if (checkURL(txt_url.Text) == false)
            {
                System.Windows.Forms.MessageBox.Show("Error: The entered URL is incorrect.");
                return;
            }

            SaveSettings();
            SetAutoRunEnabled(cb_autoRun.Checked);

            string _baseDir = System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (System.IO.File.Exists(txt_pfxPath.Text))
            {
                ConnectorNetwork.Info.Cert.saveFL(txt_pfxPath.Text, System.IO.Path.Combine(_baseDir, "ce"));
            }

            _infoCert = getCertSettings();
            _url = _infoCert.url;
            SetSettings();

            System.Windows.Forms.MessageBox.Show("Settings saved successfully.");

            // The first Run sees "Stop" and stops; the second then starts again with the reloaded
            // _url.
            if (btn_run.Text == "Stop")
            {
                //Stop and re-start to reflect the settings
                Run();
                Run();
            }

            // Sends once right away so the server gets the layout without waiting for the timer.
            GetMonitors();
            SendMonitorInfo();
        }

        private void SaveSettings()
        {
            System.IO.File.WriteAllText(SettingsPath, Newtonsoft.Json.JsonConvert.SerializeObject(GetSettings()));
        }

        private Settings GetSettings()
        {
            Settings s = new Settings();
            System.Uri u = new System.Uri(txt_url.Text);
            string _url = "";
            if (u.HostNameType == System.UriHostNameType.Dns)
            {
                _url = "https://" + u.Host + "/viewer/";

                if (u.Port != 443)
                    _url = "https://" + u.Host + ":" + u.Port + "/viewer/";
            }

            if (u.HostNameType == System.UriHostNameType.IPv4 || (u.Host.ToLower() == "localhost" && u.Scheme != System.Uri.UriSchemeHttps))
            {
                _url = "http://" + u.Host + "/viewer/";

                if (u.Port != 80)
                    _url = "http://" + u.Host + ":" + u.Port + "/viewer/";
            }

            s.url = _url;
            s.isClientCert = chk_ClientCert.Checked;
            s.certps = ConnectorNetwork.Info.Cert.savePS(txt_pfxPass.Text);

            return s;
        }

        private void lnk_url_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            if (string.IsNullOrEmpty(lnk_url.Text) == false)
            {
                lnk_url.LinkVisited = true;
                // The link text is handed to Process.Start, which opens it with the shell's
                // default handler.
                System.Diagnostics.Process.Start(lnk_url.Text);
            }
        }

        private void main_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // A plain window close, with mode 0 and no OS shutdown, is cancelled and the window
            // minimized. The app then lives in the tray until Quit or Exit sets mode 1.
            if (_closeForm == 0 && e.CloseReason != System.Windows.Forms.CloseReason.WindowsShutDown)
            {
                e.Cancel = true;
                this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            }
            else
            {
                if (_model.Running == true)
                {
                    try
                    {
                        _model.WriteLog("Stop processing.", false, true);
                        _model.Stop();
                    }
                    finally
                    {
                        notifyIcon1.Visible = false;
                    }
                }

                if (_closeForm == 1)
                {
                    _model.WriteLog("Application was terminated by a user.", false, true);
                }

                if (_closeForm == 2)
                {
                    _model.WriteLog("Application was terminated by program.", false, true);
                }

                // Mode 3 alone writes no line here; the OS message is logged only when the close
                // reason itself is a Windows shutdown.
                if (e.CloseReason == System.Windows.Forms.CloseReason.WindowsShutDown)
                {
                    _model.WriteLog("Application was terminated by OS.", false, true);
                }
            }
        }

        private void homeshowMenuItem_Click(object sender, System.EventArgs e)
        {
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            tab_Main.SelectTab(tab_Home);
        }

        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            _closeForm = 3;
        }

        private void showMenuItem_Click(object sender, System.EventArgs e)
        {
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            tab_Main.SelectTab(tab_setting);
        }

        private void logshowMenuItem_Click(object sender, System.EventArgs e)
        {
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            tab_Main.SelectTab(tab_log);
        }

        private void closeMenuItem_Click(object sender, System.EventArgs e)
        {
            _closeForm = 1;
            Close();
        }

        private void main_SizeChanged(object sender, System.EventArgs e)
        {
            // A minimized window leaves the taskbar, so the tray icon and its menu are the way
            // back.
            this.ShowInTaskbar = !(this.WindowState == System.Windows.Forms.FormWindowState.Minimized);
        }

        private void notifyIcon1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Only asks to confirm; the Exit button starts hidden in the designer.
        /// </summary>
        private void btn_close_Click(object sender, System.EventArgs e)
        {
            var dr = System.Windows.Forms.MessageBox.Show("Are you sure want to exit?", "Multi-Monitor Helper", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                _closeForm = 1;
                Close();
            }
        }

        private void runRToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Run();
        }

        private void notifyIcon1_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only the left button restores the window; the right button opens the tray's context
            // menu.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.WindowState = System.Windows.Forms.FormWindowState.Normal;
                tab_Main.SelectTab(tab_Home);
            }
        }

        #endregion

        /// <summary>
        /// Enables or disables the pfx path, password, browse and show controls together, which
        /// start disabled in the designer.
        /// </summary>
        private void chk_ClientCert_CheckedChanged(object sender, System.EventArgs e)
        {
            txt_pfxPath.Enabled = chk_ClientCert.Checked;
            txt_pfxPass.Enabled = chk_ClientCert.Checked;
            btn_pfx_browse.Enabled = chk_ClientCert.Checked;
            btn_pfxPassShow.Enabled = chk_ClientCert.Checked;
        }
    }
}
