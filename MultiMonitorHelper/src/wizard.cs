namespace MultiMonitorHelper
{
    /// <summary>
    /// First-run wizard: asks for the PACS URL and writes mw-settings.json. It closes with OK only
    /// after the file is written; Cancel or closing the window leaves no settings.
    /// </summary>
    public class wizard : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox txt_url = new System.Windows.Forms.TextBox();

        public wizard()
        {
            var lb_url = new System.Windows.Forms.Label() { Text = "PACS URL", Location = new System.Drawing.Point(12, 15), AutoSize = true };
            var lb_eg = new System.Windows.Forms.Label() { Text = "e.g. https://abcdefg.us1.viewer-host.example\r\n      http://192.168.10.100", Location = new System.Drawing.Point(86, 40), Size = new System.Drawing.Size(290, 34) };
            txt_url.Location = new System.Drawing.Point(86, 12);
            txt_url.Size = new System.Drawing.Size(290, 24);
            var btn_ok = new System.Windows.Forms.Button() { Text = "OK", Location = new System.Drawing.Point(220, 84), Size = new System.Drawing.Size(75, 28) };
            // Cancel closes through its DialogResult. OK has none, so btn_ok_Click decides whether
            // the form closes.
            var btn_cancel = new System.Windows.Forms.Button() { Text = "Cancel", Location = new System.Drawing.Point(301, 84), Size = new System.Drawing.Size(75, 28), DialogResult = System.Windows.Forms.DialogResult.Cancel };
            btn_ok.Click += btn_ok_Click;

            this.Text = "Multi-Monitor Helper Wizard";
            this.ClientSize = new System.Drawing.Size(390, 124);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.AcceptButton = btn_ok;
            this.CancelButton = btn_cancel;
            this.Controls.AddRange(new System.Windows.Forms.Control[] { lb_url, txt_url, lb_eg, btn_ok, btn_cancel });
        }

        private void btn_ok_Click(object sender, System.EventArgs e)
        {
            System.Uri u;
            // A string without a scheme is not an absolute URI and fails here; the dialog stays
            // open because DialogResult is not set.
            if (System.Uri.TryCreate(txt_url.Text, System.UriKind.Absolute, out u) == false)
            {
                System.Windows.Forms.MessageBox.Show("Error: The entered URL is incorrect.");
                return;
            }

            // The same normal form as main.GetSettings: https for a DNS host, http for IPv4 or
            // localhost, default ports left out, always ending with "/viewer/".
            Settings s = new Settings();
            s.url = "";
            if (u.HostNameType == System.UriHostNameType.Dns)
                s.url = "https://" + u.Host + (u.Port != 443 ? ":" + u.Port : "") + "/viewer/";
            if (u.HostNameType == System.UriHostNameType.IPv4 || u.Host.ToLower() == "localhost")
                s.url = "http://" + u.Host + (u.Port != 80 ? ":" + u.Port : "") + "/viewer/";
            s.isClientCert = false;
            s.certps = ConnectorNetwork.Info.Cert.savePS("");

            System.IO.File.WriteAllText(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "mw-settings.json"), Newtonsoft.Json.JsonConvert.SerializeObject(s));
            // Setting DialogResult closes the form. It comes after the write, so a failed write
            // never returns OK.
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }
    }
}
