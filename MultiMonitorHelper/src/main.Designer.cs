namespace MultiMonitorHelper
{
    partial class main : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabPage tab_log;
        private System.Windows.Forms.RadioButton rb_7days;
        private System.Windows.Forms.RadioButton rb_3days;
        private System.Windows.Forms.RadioButton rb_today;
        private System.Windows.Forms.Button btn_reload;
        private System.Windows.Forms.RichTextBox rtxt_log;
        private System.Windows.Forms.TabPage tab_Home;
        private System.Windows.Forms.Label lb_log;
        private System.Windows.Forms.TabControl tab_Main;
        private System.Windows.Forms.TabPage tab_setting;
        private System.Windows.Forms.CheckBox cb_autoRun;
        private System.Windows.Forms.TextBox txt_id;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txt_url;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btn_save;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button btn_pfxPassShow;
        private System.Windows.Forms.TextBox txt_pfxPass;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button btn_pfx_browse;
        private System.Windows.Forms.TextBox txt_pfxPath;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.LinkLabel lnk_url;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btn_run;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem showMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem closeMenuItem;
        private System.Windows.Forms.Button btn_close;
        private System.Windows.Forms.ToolStripMenuItem homeshowMenuItem;
        private System.Windows.Forms.ToolStripMenuItem logshowMenuItem;
        private System.Windows.Forms.ToolStripMenuItem runRToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.TabPage tab_about;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label lb_version;
        private System.Windows.Forms.Label lb_verTitle;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chk_ClientCert;
        private System.Windows.Forms.Label lb_status;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(main));
            this.tab_log = new System.Windows.Forms.TabPage();
            this.rb_7days = new System.Windows.Forms.RadioButton();
            this.rb_3days = new System.Windows.Forms.RadioButton();
            this.rb_today = new System.Windows.Forms.RadioButton();
            this.btn_reload = new System.Windows.Forms.Button();
            this.rtxt_log = new System.Windows.Forms.RichTextBox();
            this.tab_Home = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.txt_id = new System.Windows.Forms.TextBox();
            this.lnk_url = new System.Windows.Forms.LinkLabel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lb_status = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.btn_run = new System.Windows.Forms.Button();
            this.btn_close = new System.Windows.Forms.Button();
            this.lb_log = new System.Windows.Forms.Label();
            this.tab_Main = new System.Windows.Forms.TabControl();
            this.tab_setting = new System.Windows.Forms.TabPage();
            this.txt_url = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btn_save = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.chk_ClientCert = new System.Windows.Forms.CheckBox();
            this.btn_pfxPassShow = new System.Windows.Forms.Button();
            this.txt_pfxPass = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.btn_pfx_browse = new System.Windows.Forms.Button();
            this.txt_pfxPath = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.cb_autoRun = new System.Windows.Forms.CheckBox();
            this.tab_about = new System.Windows.Forms.TabPage();
            this.label8 = new System.Windows.Forms.Label();
            this.lb_version = new System.Windows.Forms.Label();
            this.lb_verTitle = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip();
            this.homeshowMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.logshowMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
            this.runRToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.closeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tab_log.SuspendLayout();
            this.tab_Home.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tab_Main.SuspendLayout();
            this.tab_setting.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.tab_about.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tab_log
            // 
            this.tab_log.Controls.Add(this.rb_7days);
            this.tab_log.Controls.Add(this.rb_3days);
            this.tab_log.Controls.Add(this.rb_today);
            this.tab_log.Controls.Add(this.btn_reload);
            this.tab_log.Controls.Add(this.rtxt_log);
            this.tab_log.Location = new System.Drawing.Point(4, 24);
            this.tab_log.Name = "tab_log";
            this.tab_log.Size = new System.Drawing.Size(406, 339);
            this.tab_log.TabIndex = 2;
            this.tab_log.Text = "Log";
            this.tab_log.UseVisualStyleBackColor = true;
            // 
            // rb_7days
            // 
            this.rb_7days.AutoSize = true;
            this.rb_7days.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.rb_7days.Location = new System.Drawing.Point(164, 310);
            this.rb_7days.Name = "rb_7days";
            this.rb_7days.Size = new System.Drawing.Size(59, 19);
            this.rb_7days.TabIndex = 12;
            this.rb_7days.Text = "7 Days";
            this.rb_7days.UseVisualStyleBackColor = true;
            // 
            // rb_3days
            // 
            this.rb_3days.AutoSize = true;
            this.rb_3days.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.rb_3days.Location = new System.Drawing.Point(87, 310);
            this.rb_3days.Name = "rb_3days";
            this.rb_3days.Size = new System.Drawing.Size(59, 19);
            this.rb_3days.TabIndex = 11;
            this.rb_3days.Text = "3 Days";
            this.rb_3days.UseVisualStyleBackColor = true;
            // 
            // rb_today
            // 
            this.rb_today.AutoSize = true;
            this.rb_today.Checked = true;
            this.rb_today.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.rb_today.Location = new System.Drawing.Point(12, 310);
            this.rb_today.Name = "rb_today";
            this.rb_today.Size = new System.Drawing.Size(57, 19);
            this.rb_today.TabIndex = 10;
            this.rb_today.TabStop = true;
            this.rb_today.Text = "Today";
            this.rb_today.UseVisualStyleBackColor = true;
            // 
            // btn_reload
            // 
            this.btn_reload.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.btn_reload.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btn_reload.Location = new System.Drawing.Point(316, 308);
            this.btn_reload.Name = "btn_reload";
            this.btn_reload.Size = new System.Drawing.Size(75, 23);
            this.btn_reload.TabIndex = 9;
            this.btn_reload.TabStop = false;
            this.btn_reload.Text = "Reload";
            this.btn_reload.UseVisualStyleBackColor = true;
            // 
            // rtxt_log
            // 
            this.rtxt_log.Location = new System.Drawing.Point(12, 11);
            this.rtxt_log.Name = "rtxt_log";
            this.rtxt_log.ReadOnly = true;
            this.rtxt_log.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.rtxt_log.Size = new System.Drawing.Size(379, 291);
            this.rtxt_log.TabIndex = 1;
            this.rtxt_log.Text = "";
            // 
            // tab_Home
            // 
            this.tab_Home.Controls.Add(this.groupBox2);
            this.tab_Home.Controls.Add(this.groupBox1);
            this.tab_Home.Controls.Add(this.btn_close);
            this.tab_Home.Controls.Add(this.lb_log);
            this.tab_Home.Location = new System.Drawing.Point(4, 24);
            this.tab_Home.Name = "tab_Home";
            this.tab_Home.Padding = new System.Windows.Forms.Padding(3);
            this.tab_Home.Size = new System.Drawing.Size(406, 339);
            this.tab_Home.TabIndex = 0;
            this.tab_Home.Text = "Home";
            this.tab_Home.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.txt_id);
            this.groupBox2.Controls.Add(this.lnk_url);
            this.groupBox2.Location = new System.Drawing.Point(32, 124);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(336, 110);
            this.groupBox2.TabIndex = 39;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Info";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(18, 30);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 15);
            this.label2.TabIndex = 33;
            this.label2.Text = "Device ID";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.label4.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label4.Location = new System.Drawing.Point(18, 71);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(59, 15);
            this.label4.TabIndex = 27;
            this.label4.Text = "PACS URL";
            // 
            // txt_id
            // 
            this.txt_id.Location = new System.Drawing.Point(92, 27);
            this.txt_id.Name = "txt_id";
            this.txt_id.ReadOnly = true;
            this.txt_id.Size = new System.Drawing.Size(211, 23);
            this.txt_id.TabIndex = 34;
            this.txt_id.Text = "Nothing.";
            // 
            // lnk_url
            // 
            this.lnk_url.AutoSize = true;
            this.lnk_url.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lnk_url.Location = new System.Drawing.Point(89, 71);
            this.lnk_url.Name = "lnk_url";
            this.lnk_url.Size = new System.Drawing.Size(75, 15);
            this.lnk_url.TabIndex = 28;
            this.lnk_url.TabStop = true;
            this.lnk_url.Text = "URLNothing.";
            this.lnk_url.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnk_url_LinkClicked);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lb_status);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.btn_run);
            this.groupBox1.Location = new System.Drawing.Point(32, 15);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(336, 76);
            this.groupBox1.TabIndex = 38;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "App";
            // 
            // lb_status
            // 
            this.lb_status.AutoSize = true;
            this.lb_status.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lb_status.ForeColor = System.Drawing.Color.Green;
            this.lb_status.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lb_status.Location = new System.Drawing.Point(72, 37);
            this.lb_status.Name = "lb_status";
            this.lb_status.Size = new System.Drawing.Size(0, 15);
            this.lb_status.TabIndex = 37;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.label9.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label9.Location = new System.Drawing.Point(18, 37);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(57, 15);
            this.label9.TabIndex = 36;
            this.label9.Text = "Status  :   ";
            // 
            // btn_run
            // 
            this.btn_run.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.btn_run.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btn_run.Location = new System.Drawing.Point(235, 29);
            this.btn_run.Name = "btn_run";
            this.btn_run.Size = new System.Drawing.Size(68, 30);
            this.btn_run.TabIndex = 36;
            this.btn_run.TabStop = false;
            this.btn_run.Text = "Start";
            this.btn_run.UseVisualStyleBackColor = true;
            this.btn_run.Click += new System.EventHandler(this.btn_run_Click);
            // 
            // btn_close
            // 
            this.btn_close.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.btn_close.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btn_close.Location = new System.Drawing.Point(300, 271);
            this.btn_close.Name = "btn_close";
            this.btn_close.Size = new System.Drawing.Size(68, 30);
            this.btn_close.TabIndex = 37;
            this.btn_close.TabStop = false;
            this.btn_close.Text = "Exit";
            this.btn_close.UseVisualStyleBackColor = true;
            this.btn_close.Visible = false;
            this.btn_close.Click += new System.EventHandler(this.btn_close_Click);
            // 
            // lb_log
            // 
            this.lb_log.AutoSize = true;
            this.lb_log.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lb_log.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Underline);
            this.lb_log.ForeColor = System.Drawing.Color.Blue;
            this.lb_log.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lb_log.Location = new System.Drawing.Point(18, 386);
            this.lb_log.Name = "lb_log";
            this.lb_log.Size = new System.Drawing.Size(76, 12);
            this.lb_log.TabIndex = 3;
            this.lb_log.Text = "Check the log";
            // 
            // tab_Main
            // 
            this.tab_Main.AllowDrop = true;
            this.tab_Main.Controls.Add(this.tab_Home);
            this.tab_Main.Controls.Add(this.tab_setting);
            this.tab_Main.Controls.Add(this.tab_log);
            this.tab_Main.Controls.Add(this.tab_about);
            this.tab_Main.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.tab_Main.Location = new System.Drawing.Point(12, 12);
            this.tab_Main.Name = "tab_Main";
            this.tab_Main.SelectedIndex = 0;
            this.tab_Main.Size = new System.Drawing.Size(414, 367);
            this.tab_Main.TabIndex = 26;
            this.tab_Main.SelectedIndexChanged += new System.EventHandler(this.tab_Main_SelectedIndexChanged);
            // 
            // tab_setting
            // 
            this.tab_setting.Controls.Add(this.txt_url);
            this.tab_setting.Controls.Add(this.label3);
            this.tab_setting.Controls.Add(this.btn_save);
            this.tab_setting.Controls.Add(this.label1);
            this.tab_setting.Controls.Add(this.groupBox3);
            this.tab_setting.Controls.Add(this.cb_autoRun);
            this.tab_setting.Location = new System.Drawing.Point(4, 24);
            this.tab_setting.Name = "tab_setting";
            this.tab_setting.Size = new System.Drawing.Size(406, 339);
            this.tab_setting.TabIndex = 3;
            this.tab_setting.Text = "Settings";
            this.tab_setting.UseVisualStyleBackColor = true;
            // 
            // txt_url
            // 
            this.txt_url.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.txt_url.Location = new System.Drawing.Point(86, 16);
            this.txt_url.Name = "txt_url";
            this.txt_url.Size = new System.Drawing.Size(287, 24);
            this.txt_url.TabIndex = 33;
            this.txt_url.TextChanged += new System.EventHandler(this.txt_url_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.label3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label3.Location = new System.Drawing.Point(17, 19);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 15);
            this.label3.TabIndex = 32;
            this.label3.Text = "PACS URL";
            // 
            // btn_save
            // 
            this.btn_save.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.btn_save.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btn_save.Location = new System.Drawing.Point(305, 261);
            this.btn_save.Name = "btn_save";
            this.btn_save.Size = new System.Drawing.Size(68, 30);
            this.btn_save.TabIndex = 35;
            this.btn_save.TabStop = false;
            this.btn_save.Text = "Save";
            this.btn_save.UseVisualStyleBackColor = true;
            this.btn_save.Click += new System.EventHandler(this.btn_save_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(90, 43);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(225, 34);
            this.label1.TabIndex = 34;
            this.label1.Text = "e.g. https://abcdefg.us1.viewer-host.example\r\n      http://192.168.10.100";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.chk_ClientCert);
            this.groupBox3.Controls.Add(this.btn_pfxPassShow);
            this.groupBox3.Controls.Add(this.txt_pfxPass);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Controls.Add(this.btn_pfx_browse);
            this.groupBox3.Controls.Add(this.txt_pfxPath);
            this.groupBox3.Controls.Add(this.label7);
            this.groupBox3.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.groupBox3.Location = new System.Drawing.Point(20, 87);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(353, 120);
            this.groupBox3.TabIndex = 31;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Client Certificate";
            // 
            // chk_ClientCert
            // 
            this.chk_ClientCert.AutoSize = true;
            this.chk_ClientCert.Location = new System.Drawing.Point(17, 24);
            this.chk_ClientCert.Name = "chk_ClientCert";
            this.chk_ClientCert.Size = new System.Drawing.Size(118, 19);
            this.chk_ClientCert.TabIndex = 15;
            this.chk_ClientCert.Text = "Enable Certificate";
            this.chk_ClientCert.UseVisualStyleBackColor = true;
            this.chk_ClientCert.CheckedChanged += new System.EventHandler(this.chk_ClientCert_CheckedChanged);
            // 
            // btn_pfxPassShow
            // 
            this.btn_pfxPassShow.Enabled = false;
            this.btn_pfxPassShow.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.btn_pfxPassShow.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btn_pfxPassShow.Location = new System.Drawing.Point(271, 85);
            this.btn_pfxPassShow.Name = "btn_pfxPassShow";
            this.btn_pfxPassShow.Size = new System.Drawing.Size(63, 23);
            this.btn_pfxPassShow.TabIndex = 14;
            this.btn_pfxPassShow.Text = "Show";
            this.btn_pfxPassShow.UseVisualStyleBackColor = true;
            this.btn_pfxPassShow.Click += new System.EventHandler(this.btn_pfxPassShow_Click);
            // 
            // txt_pfxPass
            // 
            this.txt_pfxPass.Enabled = false;
            this.txt_pfxPass.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.txt_pfxPass.Location = new System.Drawing.Point(73, 85);
            this.txt_pfxPass.Name = "txt_pfxPass";
            this.txt_pfxPass.Size = new System.Drawing.Size(192, 24);
            this.txt_pfxPass.TabIndex = 13;
            this.txt_pfxPass.UseSystemPasswordChar = true;
            this.txt_pfxPass.TextChanged += new System.EventHandler(this.txt_url_TextChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.label5.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label5.Location = new System.Drawing.Point(14, 88);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(59, 17);
            this.label5.TabIndex = 12;
            this.label5.Text = "Password";
            // 
            // btn_pfx_browse
            // 
            this.btn_pfx_browse.Enabled = false;
            this.btn_pfx_browse.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.btn_pfx_browse.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btn_pfx_browse.Location = new System.Drawing.Point(271, 50);
            this.btn_pfx_browse.Name = "btn_pfx_browse";
            this.btn_pfx_browse.Size = new System.Drawing.Size(63, 23);
            this.btn_pfx_browse.TabIndex = 11;
            this.btn_pfx_browse.Text = "Browse";
            this.btn_pfx_browse.UseVisualStyleBackColor = true;
            this.btn_pfx_browse.Click += new System.EventHandler(this.btn_pfx_browse_Click);
            // 
            // txt_pfxPath
            // 
            this.txt_pfxPath.Enabled = false;
            this.txt_pfxPath.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.txt_pfxPath.Location = new System.Drawing.Point(73, 49);
            this.txt_pfxPath.Name = "txt_pfxPath";
            this.txt_pfxPath.Size = new System.Drawing.Size(192, 24);
            this.txt_pfxPath.TabIndex = 10;
            this.txt_pfxPath.TextChanged += new System.EventHandler(this.txt_url_TextChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("メイリオ", 8.25F);
            this.label7.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label7.Location = new System.Drawing.Point(14, 52);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(47, 17);
            this.label7.TabIndex = 9;
            this.label7.Text = "Pfx File";
            // 
            // cb_autoRun
            // 
            this.cb_autoRun.AutoSize = true;
            this.cb_autoRun.Location = new System.Drawing.Point(26, 217);
            this.cb_autoRun.Name = "cb_autoRun";
            this.cb_autoRun.Size = new System.Drawing.Size(193, 19);
            this.cb_autoRun.TabIndex = 29;
            this.cb_autoRun.Text = "Run automatically at OS startup";
            this.cb_autoRun.UseVisualStyleBackColor = true;
            // 
            // tab_about
            // 
            this.tab_about.Controls.Add(this.label8);
            this.tab_about.Controls.Add(this.lb_version);
            this.tab_about.Controls.Add(this.lb_verTitle);
            this.tab_about.Controls.Add(this.label6);
            this.tab_about.Location = new System.Drawing.Point(4, 24);
            this.tab_about.Name = "tab_about";
            this.tab_about.Padding = new System.Windows.Forms.Padding(3);
            this.tab_about.Size = new System.Drawing.Size(406, 339);
            this.tab_about.TabIndex = 4;
            this.tab_about.Text = "About";
            this.tab_about.UseVisualStyleBackColor = true;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.label8.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label8.Location = new System.Drawing.Point(105, 134);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(181, 15);
            this.label8.TabIndex = 37;
            this.label8.Text = "© 2013-2025 Sample Vendor Ltd.";
            // 
            // lb_version
            // 
            this.lb_version.AutoSize = true;
            this.lb_version.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lb_version.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lb_version.Location = new System.Drawing.Point(203, 97);
            this.lb_version.Name = "lb_version";
            this.lb_version.Size = new System.Drawing.Size(27, 15);
            this.lb_version.TabIndex = 36;
            this.lb_version.Text = "----";
            // 
            // lb_verTitle
            // 
            this.lb_verTitle.AutoSize = true;
            this.lb_verTitle.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lb_verTitle.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lb_verTitle.Location = new System.Drawing.Point(148, 97);
            this.lb_verTitle.Name = "lb_verTitle";
            this.lb_verTitle.Size = new System.Drawing.Size(54, 15);
            this.lb_verTitle.TabIndex = 35;
            this.lb_verTitle.Text = "Version  :";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.label6.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label6.Location = new System.Drawing.Point(84, 41);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(226, 30);
            this.label6.TabIndex = 34;
            this.label6.Text = "Multi-Monitor Helper";
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "MultiMonitorHelper";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.homeshowMenuItem,
            this.showMenuItem,
            this.logshowMenuItem,
            this.toolStripMenuItem5,
            this.runRToolStripMenuItem,
            this.toolStripSeparator1,
            this.closeMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(131, 126);
            // 
            // homeshowMenuItem
            // 
            this.homeshowMenuItem.Name = "homeshowMenuItem";
            this.homeshowMenuItem.Size = new System.Drawing.Size(130, 22);
            this.homeshowMenuItem.Text = "Home(&H)";
            this.homeshowMenuItem.Click += new System.EventHandler(this.homeshowMenuItem_Click);
            // 
            // showMenuItem
            // 
            this.showMenuItem.Name = "showMenuItem";
            this.showMenuItem.Size = new System.Drawing.Size(130, 22);
            this.showMenuItem.Text = "Settings(&S)";
            this.showMenuItem.Click += new System.EventHandler(this.showMenuItem_Click);
            // 
            // logshowMenuItem
            // 
            this.logshowMenuItem.Name = "logshowMenuItem";
            this.logshowMenuItem.Size = new System.Drawing.Size(130, 22);
            this.logshowMenuItem.Text = "Log(&L)";
            this.logshowMenuItem.Click += new System.EventHandler(this.logshowMenuItem_Click);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(127, 6);
            // 
            // runRToolStripMenuItem
            // 
            this.runRToolStripMenuItem.Name = "runRToolStripMenuItem";
            this.runRToolStripMenuItem.Size = new System.Drawing.Size(130, 22);
            this.runRToolStripMenuItem.Text = "Start";
            this.runRToolStripMenuItem.Click += new System.EventHandler(this.runRToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(127, 6);
            // 
            // closeMenuItem
            // 
            this.closeMenuItem.Name = "closeMenuItem";
            this.closeMenuItem.Size = new System.Drawing.Size(130, 22);
            this.closeMenuItem.Text = "Quit(&Q)";
            this.closeMenuItem.Click += new System.EventHandler(this.closeMenuItem_Click);
            // 
            // main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(436, 389);
            this.Controls.Add(this.tab_Main);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "main";
            this.Text = "Multi-Monitor Helper";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.main_FormClosing);
            this.Load += new System.EventHandler(this.main_Load);
            this.SizeChanged += new System.EventHandler(this.main_SizeChanged);
            this.tab_log.ResumeLayout(false);
            this.tab_log.PerformLayout();
            this.tab_Home.ResumeLayout(false);
            this.tab_Home.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tab_Main.ResumeLayout(false);
            this.tab_setting.ResumeLayout(false);
            this.tab_setting.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.tab_about.ResumeLayout(false);
            this.tab_about.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
