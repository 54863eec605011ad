using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MivaFen.Core;

namespace MivaFen
{
    /// <summary>
    /// 启动器主窗口：用普通 WinForms 控件承载各项功能（设置、账号、安装、补丁、启动、中继、更新、工具）
    /// </summary>
    internal sealed class LauncherHostForm : Form
    {
        private readonly string rootDir;
        private readonly EventWaitHandle wakeEvent;
        private readonly RegisteredWaitHandle wakeWait;
        private readonly NotifyIcon trayIcon;
        private LauncherConfig cfg;
        private bool exiting;

        private readonly TabControl tabs = new TabControl();
        private readonly Label statusLabel = new Label();

        private readonly TextBox serverHostBox = new TextBox();
        private readonly NumericUpDown gamePortBox = new NumericUpDown();
        private readonly NumericUpDown listPortBox = new NumericUpDown();
        private readonly TextBox cdnBaseUrlBox = new TextBox();
        private readonly TextBox gameInstallDirBox = new TextBox();
        private readonly NumericUpDown speedLimitBox = new NumericUpDown();
        private readonly NumericUpDown concurrencyBox = new NumericUpDown();
        private readonly ComboBox monitorBox = new ComboBox();
        private List<DisplayOption> displayOptions = new List<DisplayOption>();
        private readonly CheckBox preferGpuBox = new CheckBox();
        private readonly CheckBox minimizeOnLaunchBox = new CheckBox();
        private readonly CheckBox autoStopRelayBox = new CheckBox();
        private readonly CheckBox closeToTrayBox = new CheckBox();
        private readonly CheckBox autoLoginBox = new CheckBox();
        private readonly TextBox websiteUrlBox = new TextBox();
        private readonly TextBox playerNameBox = new TextBox();

        public LauncherHostForm(string rootDir, string wakeEventName, string launcherVersion)
        {
            this.rootDir = rootDir;
            cfg = LauncherConfigStore.Load(rootDir);

            Text = "快乐101 启动器 v" + launcherVersion;
            ClientSize = new Size(760, 560);
            StartPosition = FormStartPosition.CenterScreen;

            tabs.Dock = DockStyle.Fill;
            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.Height = 24;
            statusLabel.Text = "启动器版本 " + launcherVersion;
            Controls.Add(tabs);
            Controls.Add(statusLabel);
            BuildSettingsPage();

            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "快乐101 启动器", Visible = true };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("显示主窗口", null, delegate { RestoreFromTray(); });
            trayMenu.Items.Add("退出", null, delegate { exiting = true; Close(); });
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };

            // 第二次启动时 Program 会 Set 该事件：恢复并激活窗口
            wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName);
            wakeWait = ThreadPool.RegisterWaitForSingleObject(wakeEvent, delegate
            {
                if (IsHandleCreated) BeginInvoke((Action)RestoreFromTray);
            }, null, Timeout.Infinite, false);
        }

        private void SetStatus(string text)
        {
            if (InvokeRequired) { BeginInvoke((Action<string>)SetStatus, text); return; }
            statusLabel.Text = text;
        }

        private void ShowError(string message)
        {
            if (InvokeRequired) { BeginInvoke((Action<string>)ShowError, message); return; }
            SetStatus(message);
            MessageBox.Show(this, message, "快乐101 启动器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void RestoreFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
        }

        private void HideToTray()
        {
            Hide();
            ShowInTaskbar = false;
            trayIcon.ShowBalloonTip(2000, "快乐101 启动器", "启动器已最小化到托盘。", ToolTipIcon.Info);
        }

        private TabPage AddPage(string title, out TableLayoutPanel grid)
        {
            var page = new TabPage(title);
            grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
            return page;
        }

        private static void AddRow(TableLayoutPanel grid, string label, Control control)
        {
            control.Dock = DockStyle.Fill;
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(control);
        }

        private static Button AddButton(FlowLayoutPanel bar, string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += onClick;
            bar.Controls.Add(button);
            return button;
        }

        private void BuildSettingsPage()
        {
            TableLayoutPanel grid;
            AddPage("设置", out grid);
            gamePortBox.Maximum = listPortBox.Maximum = 65535;
            gamePortBox.Minimum = listPortBox.Minimum = 1;
            speedLimitBox.Maximum = 1000;
            concurrencyBox.Minimum = 1;
            concurrencyBox.Maximum = 8;
            monitorBox.DropDownStyle = ComboBoxStyle.DropDownList;
            try { displayOptions = DiagnosticsAndUtils.GetDisplayOptions(); }
            catch (Exception ex) { SetStatus("无法枚举显示器：" + ex.Message); }
            foreach (DisplayOption option in displayOptions) monitorBox.Items.Add(option.label);
            preferGpuBox.Text = "优先使用高性能显卡";
            minimizeOnLaunchBox.Text = "启动游戏后最小化到托盘";
            autoStopRelayBox.Text = "游戏退出后自动停止中继";
            closeToTrayBox.Text = "关闭窗口时最小化到托盘";
            autoLoginBox.Text = "自动登录";

            AddRow(grid, "服务器地址", serverHostBox);
            AddRow(grid, "游戏端口", gamePortBox);
            AddRow(grid, "列表端口", listPortBox);
            AddRow(grid, "下载地址 (CDN)", cdnBaseUrlBox);
            AddRow(grid, "游戏安装目录", gameInstallDirBox);
            AddRow(grid, "下载限速 (MB/s，0 不限)", speedLimitBox);
            AddRow(grid, "下载并发数", concurrencyBox);
            AddRow(grid, "游戏显示器", monitorBox);
            AddRow(grid, "官网地址", websiteUrlBox);
            AddRow(grid, "玩家名", playerNameBox);
            foreach (CheckBox box in new[] { preferGpuBox, minimizeOnLaunchBox, autoStopRelayBox, closeToTrayBox, autoLoginBox })
            {
                box.AutoSize = true;
                AddRow(grid, "", box);
            }
            var bar = new FlowLayoutPanel { AutoSize = true };
            AddButton(bar, "保存设置", delegate { SaveSettings(); });
            AddButton(bar, "还原", delegate { LoadSettingsIntoControls(); });
            AddRow(grid, "", bar);
            LoadSettingsIntoControls();
        }

        private void LoadSettingsIntoControls()
        {
            serverHostBox.Text = cfg.ServerHost;
            SetClamped(gamePortBox, cfg.GamePort);
            SetClamped(listPortBox, cfg.ListPort);
            cdnBaseUrlBox.Text = cfg.CdnBaseUrl;
            gameInstallDirBox.Text = cfg.GameInstallDir;
            SetClamped(speedLimitBox, cfg.DownloadSpeedLimitMBps);
            SetClamped(concurrencyBox, cfg.DownloadConcurrency);
            monitorBox.SelectedIndex = displayOptions.FindIndex(delegate(DisplayOption o) { return o.index == cfg.MonitorIndex; });
            preferGpuBox.Checked = cfg.PreferHighPerformanceGpu;
            minimizeOnLaunchBox.Checked = cfg.MinimizeToTrayOnLaunch;
            autoStopRelayBox.Checked = cfg.AutoStopRelayOnGameExit;
            closeToTrayBox.Checked = cfg.CloseToTray;
            autoLoginBox.Checked = cfg.AutoLogin;
            websiteUrlBox.Text = cfg.WebsiteUrl;
            playerNameBox.Text = cfg.PlayerName;
        }

        private static void SetClamped(NumericUpDown box, int value)
        {
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }

        /// <summary>校验并保存界面上的设置；未在界面上显示的字段保持加载时的值。</summary>
        private bool SaveSettings()
        {
            string host = serverHostBox.Text.Trim();
            int gamePort = (int)gamePortBox.Value;
            int listPort = (int)listPortBox.Value;
            string error = LauncherConfigStore.ValidateServerInputs(host, gamePort, listPort);
            if (error != null)
            {
                ShowError(error);
                return false;
            }
            cfg.ServerHost = host;
            cfg.GamePort = gamePort;
            cfg.ListPort = listPort;
            cfg.CdnBaseUrl = cdnBaseUrlBox.Text.Trim();
            cfg.GameInstallDir = gameInstallDirBox.Text.Trim();
            cfg.DownloadSpeedLimitMBps = (int)speedLimitBox.Value;
            cfg.DownloadConcurrency = (int)concurrencyBox.Value;
            if (monitorBox.SelectedIndex >= 0) cfg.MonitorIndex = displayOptions[monitorBox.SelectedIndex].index;
            cfg.PreferHighPerformanceGpu = preferGpuBox.Checked;
            cfg.MinimizeToTrayOnLaunch = minimizeOnLaunchBox.Checked;
            cfg.AutoStopRelayOnGameExit = autoStopRelayBox.Checked;
            cfg.CloseToTray = closeToTrayBox.Checked;
            cfg.AutoLogin = autoLoginBox.Checked;
            cfg.WebsiteUrl = websiteUrlBox.Text.Trim();
            cfg.PlayerName = playerNameBox.Text.Trim();
            try
            {
                LauncherConfigStore.Save(rootDir, cfg);
            }
            catch (Exception ex)
            {
                ShowError("保存设置失败：" + ex.Message);
                return false;
            }
            SetStatus("设置已保存。");
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && cfg.CloseToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                wakeWait.Unregister(null);
                wakeEvent.Dispose();
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
