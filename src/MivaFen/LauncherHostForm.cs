/*
 * Hosts the launcher's single window. The constructor builds five tabs that bind a LauncherConfig
 * loaded from rootDir to controls, and buttons start slow work on the thread pool through
 * RunInBackground. Background work copies the config and control values it needs on the UI thread
 * first. It reports through SetStatus and ShowError and posts control updates back with OnUi. The
 * session, the installCancel token and the launching flag are shared state that decide which
 * actions may run. A named wake event and a tray icon restore the window, and the exiting flag
 * decides whether closing hides the window to the tray or really closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MivaFen.Core;

namespace MivaFen
{
    /// <summary>
    /// 启动器主窗口：用普通 WinForms 控件承载各项功能（设置、账号、安装、补丁、启动、中继、更新、工具）
    /// </summary>
    internal sealed class LauncherHostForm : Form
    {
        /// <summary>
        /// Directory the config is loaded from and saved to; it is also handed to the relay, the
        /// updater, the diagnostics export and the game locator.
        /// </summary>
        private readonly string rootDir;
        /// <summary>
        /// Named auto-reset event shared with other processes by name; each Set releases one wait
        /// and the event then resets itself.
        /// </summary>
        private readonly EventWaitHandle wakeEvent;
        /// <summary>
        /// Kept so Dispose can unregister the thread-pool wait before the event itself is disposed.
        /// </summary>
        private readonly RegisteredWaitHandle wakeWait;
        private readonly NotifyIcon trayIcon;
        /// <summary>
        /// The one mutable config for the form; pages read and write it on the UI thread, and
        /// background work receives copies of the values it needs.
        /// </summary>
        private LauncherConfig cfg;
        /// <summary>
        /// Set only by the tray Exit item and the post-update close; while false, a user close with
        /// CloseToTray on hides the window instead of closing it.
        /// </summary>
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
        /// <summary>
        /// Parallel to monitorBox.Items: item i of the combo box shows displayOptions[i].label, so
        /// the selected index maps back to a monitor index.
        /// </summary>
        private List<DisplayOption> displayOptions = new List<DisplayOption>();
        private readonly CheckBox preferGpuBox = new CheckBox();
        private readonly CheckBox minimizeOnLaunchBox = new CheckBox();
        private readonly CheckBox autoStopRelayBox = new CheckBox();
        private readonly CheckBox closeToTrayBox = new CheckBox();
        private readonly CheckBox autoLoginBox = new CheckBox();
        private readonly TextBox websiteUrlBox = new TextBox();
        private readonly TextBox playerNameBox = new TextBox();

        private readonly ComboBox accountBox = new ComboBox();
        private readonly TextBox passwordBox = new TextBox();
        private readonly TextBox newPasswordBox = new TextBox();
        private readonly TextBox inviteCodeBox = new TextBox();
        private readonly CheckBox claimLegacyBox = new CheckBox();
        private readonly Label accountStateLabel = new Label();
        /// <summary>
        /// Null while signed out; LaunchGame, ChangePassword and SignOut all branch on it.
        /// </summary>
        private SavedAccountSession session;

        private readonly Label installDirLabel = new Label();
        private readonly Label installStateLabel = new Label();
        private readonly ProgressBar installProgress = new ProgressBar();
        /// <summary>
        /// Non-null exactly while an install or verify runs, so it doubles as the busy flag; it is
        /// created and cleared only on the UI thread.
        /// </summary>
        private CancellationTokenSource installCancel;

        private readonly NativeRelay relay;
        private readonly CheckBox resetIdentityBox = new CheckBox();
        private readonly ProgressBar launchProgress = new ProgressBar();
        private readonly Label relayStatsLabel = new Label();
        private readonly TextBox relayLogBox = new TextBox();
        /// <summary>
        /// Raised on the UI thread before the launch is queued and cleared in the background
        /// finally block, so clicks during a launch are ignored.
        /// </summary>
        private volatile bool launching;

        public LauncherHostForm(string rootDir, string wakeEventName, string launcherVersion)
        {
            this.rootDir = rootDir;
            // Loaded before any page is built, because every Build*Page method reads cfg.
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
            // Created before the pages because BuildLaunchPage reads the relay's recent logs and
            // stats and subscribes to its events; the Build call order also fixes the tab order.
            relay = new NativeRelay(rootDir);
            BuildLaunchPage();
            BuildAccountPage();
            BuildInstallPage();
            BuildSettingsPage();
            BuildToolsPage();

            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "快乐101 启动器", Visible = true };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("显示主窗口", null, delegate { RestoreFromTray(); });
            trayMenu.Items.Add("退出", null, delegate { exiting = true; Close(); });
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };

            // 第二次启动时 Program 会 Set 该事件：恢复并激活窗口
            wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName);
            // executeOnlyOnce is false, so the callback fires on every Set, not only the first. It
            // runs on a pool thread, hence BeginInvoke, and the handle check avoids posting to a
            // window that has no handle yet.
            wakeWait = ThreadPool.RegisterWaitForSingleObject(wakeEvent, delegate
            {
                if (IsHandleCreated) BeginInvoke((Action)RestoreFromTray);
            }, null, Timeout.Infinite, false);
        }

        private void SetStatus(string text)
        {
            // Callable from any thread: off the UI thread it re-posts itself with BeginInvoke and
            // returns without waiting.
            if (InvokeRequired) { BeginInvoke((Action<string>)SetStatus, text); return; }
            statusLabel.Text = text;
        }

        private void ShowError(string message)
        {
            if (InvokeRequired) { BeginInvoke((Action<string>)ShowError, message); return; }
            // Also mirrors the message into the status bar, so it is still visible after the box
            // is dismissed.
            SetStatus(message);
            MessageBox.Show(this, message, "快乐101 启动器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>在后台线程执行耗时操作；异常以提示框显示，不让窗口崩溃。</summary>
        private void RunInBackground(string busyText, Action work)
        {
            // The work runs on a pool thread and must reach controls only through SetStatus,
            // ShowError or OnUi; an exception ends just that work item and becomes a warning box.
            SetStatus(busyText);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { work(); }
                catch (Exception ex) { ShowError(ex.Message); }
            });
        }

        private void OnUi(Action action)
        {
            // Silently drops the action when the window has no handle or is disposed, e.g. a
            // download reporting progress after the form has closed.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
        }

        private void RestoreFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // HideToTray turns ShowInTaskbar off, so it is turned back on here.
            ShowInTaskbar = true;
            Activate();
        }

        private void HideToTray()
        {
            Hide();
            ShowInTaskbar = false;
            // The first argument is the balloon timeout in milliseconds.
            trayIcon.ShowBalloonTip(2000, "快乐101 启动器", "启动器已最小化到托盘。", ToolTipIcon.Info);
        }

        private TabPage AddPage(string title, out TableLayoutPanel grid)
        {
            var page = new TabPage(title);
            // Column 0 is a fixed 170-pixel label column and column 1 takes the remaining width;
            // AddRow depends on this two-column layout.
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
            // With ColumnCount 2 the panel fills cells in order, so each call adds exactly one
            // row: label on the left, control on the right. An empty label leaves the left cell
            // blank.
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

        private void BuildLaunchPage()
        {
            TableLayoutPanel grid;
            AddPage("开始游戏", out grid);
            resetIdentityBox.Text = "重置设备身份（换号或身份异常时使用）";
            resetIdentityBox.AutoSize = true;
            relayStatsLabel.AutoSize = true;
            relayLogBox.Multiline = true;
            relayLogBox.ReadOnly = true;
            relayLogBox.ScrollBars = ScrollBars.Vertical;
            relayLogBox.Height = 260;
            var bar = new FlowLayoutPanel { AutoSize = true };
            AddButton(bar, "开始游戏", delegate { LaunchGame(); });
            AddRow(grid, "", bar);
            AddRow(grid, "", resetIdentityBox);
            AddRow(grid, "启动进度", launchProgress);
            AddRow(grid, "联机中继", relayStatsLabel);
            var relayBar = new FlowLayoutPanel { AutoSize = true };
            AddButton(relayBar, "启动中继", delegate { StartRelay(); });
            AddButton(relayBar, "停止中继", delegate { relay.Stop(); });
            AddButton(relayBar, "清理旧版中继进程", delegate
            {
                RunInBackground("正在清理旧版中继进程…", delegate { SetStatus("已清理 " + relay.KillLegacyRelayProcesses() + " 个旧版中继进程。"); });
            });
            AddRow(grid, "", relayBar);
            AddRow(grid, "中继日志", relayLogBox);
            // Existing log lines are loaded before subscribing; later lines arrive through
            // LogAdded.
            foreach (string line in relay.GetRecentLogs()) relayLogBox.AppendText(line + Environment.NewLine);
            ShowRelayStats(relay.GetStats());
            // Both handlers go through OnUi, so the relay may raise them from any thread.
            relay.LogAdded += delegate(string line) { OnUi(delegate { relayLogBox.AppendText(line + Environment.NewLine); }); };
            relay.StatsChanged += delegate(RelayStats stats) { OnUi(delegate { ShowRelayStats(stats); }); };
        }

        private void ShowRelayStats(RelayStats stats)
        {
            // Running shows target host, both ports and the TCP and UDP counts; stopped shows
            // "未运行", followed by LastError only when it is non-empty.
            relayStatsLabel.Text = stats.Running
                ? string.Format("运行中：127.0.0.1 → {0}（游戏端口 {1}，列表端口 {2}），TCP 连接 {3}，UDP 会话 {4}",
                    stats.TargetHost, stats.GamePort, stats.ListPort, stats.ActiveTcp, stats.ActiveUdp)
                : "未运行" + (string.IsNullOrEmpty(stats.LastError) ? "" : "：" + stats.LastError);
        }

        private void StartRelay()
        {
            // Settings are copied at click time so the background start does not read cfg off the
            // UI thread.
            string host = cfg.ServerHost;
            int gamePort = cfg.GamePort;
            int listPort = cfg.ListPort;
            RunInBackground("正在启动中继…", delegate
            {
                relay.Start(host, gamePort, listPort);
                SetStatus("中继已启动。");
            });
        }

        /// <summary>已登录时先取启动凭证，再由 GameLauncher 生成配置、启动中继并拉起客户端。</summary>
        private void LaunchGame()
        {
            // Inputs are captured on the UI thread; the flag is raised before queuing so a second
            // click cannot start a second launch.
            if (launching) return;
            string gameDir = InstallDir();
            LauncherConfig launchCfg = cfg;
            SavedAccountSession current = session;
            bool resetIdentity = resetIdentityBox.Checked;
            launching = true;
            RunInBackground("正在准备启动游戏…", delegate
            {
                try
                {
                    // A client already running from this game directory is brought to the front
                    // instead of starting another; the using block disposes the Process
                    // afterwards.
                    Process running = GameLauncher.FindRunningClientProcess(gameDir);
                    if (running != null)
                    {
                        using (running) GameLauncher.BringProcessToFront(running);
                        SetStatus("游戏已在运行，已为你切回窗口");
                        return;
                    }
                    string ticket = null;
                    // Without a session no ticket is requested and null is passed on; with one, a
                    // failed ticket request stops the launch before anything starts.
                    if (current != null)
                    {
                        AuthTicketResult issued = AuthClient.IssueLaunchTicket(launchCfg.ServerHost, launchCfg.ListPort, current.SessionToken);
                        if (!issued.Ok)
                        {
                            ShowError("获取启动凭证失败：" + AuthError(issued.Error, issued.Code));
                            return;
                        }
                        ticket = issued.Ticket;
                    }
                    GameLaunchResult result = GameLauncher.Launch(gameDir, launchCfg, resetIdentity, ticket, relay, delegate(int percent, string text)
                    {
                        // Clamped because ProgressBar.Value throws outside 0..100; e.g. 120 shows
                        // as 100 and -5 as 0.
                        OnUi(delegate { launchProgress.Value = Math.Max(0, Math.Min(100, percent)); });
                        SetStatus(text);
                    });
                    // AfterLaunch touches the form and the tray icon, so it is posted to the UI
                    // thread.
                    OnUi(delegate { AfterLaunch(result); });
                }
                finally
                {
                    // In finally so an exception or early return still re-enables launching.
                    launching = false;
                }
            });
        }

        private void AfterLaunch(GameLaunchResult result)
        {
            // Hiding happens before the client lookup, so it applies even when the client has
            // already exited.
            if (cfg.MinimizeToTrayOnLaunch) HideToTray();
            Process client;
            // GetProcessById throws ArgumentException when no process has that id, for instance
            // when the client has already exited; no exit watch is set up then.
            try { client = Process.GetProcessById(result.ClientPid); }
            catch (ArgumentException) { return; }
            // Exited only fires with EnableRaisingEvents on. The handler reads cfg at exit time,
            // so a setting changed meanwhile still applies, and it disposes the Process it owns.
            client.EnableRaisingEvents = true;
            client.Exited += delegate
            {
                client.Dispose();
                if (!cfg.AutoStopRelayOnGameExit) return;
                relay.Stop();
                SetStatus("游戏已退出，已停止中继。");
            };
        }

        private void BuildAccountPage()
        {
            TableLayoutPanel grid;
            AddPage("账号", out grid);
            accountBox.DropDownStyle = ComboBoxStyle.DropDown;
            passwordBox.UseSystemPasswordChar = true;
            newPasswordBox.UseSystemPasswordChar = true;
            claimLegacyBox.Text = "注册时认领同名老玩家角色";
            claimLegacyBox.AutoSize = true;
            accountStateLabel.AutoSize = true;
            accountStateLabel.Text = "未登录";
            AddRow(grid, "状态", accountStateLabel);
            AddRow(grid, "账号", accountBox);
            AddRow(grid, "密码", passwordBox);
            AddRow(grid, "邀请码（注册用）", inviteCodeBox);
            AddRow(grid, "", claimLegacyBox);
            var bar = new FlowLayoutPanel { AutoSize = true };
            // Login and ClaimLegacy fit the four-argument signature directly; Register needs the
            // invite code and claim flag, which are read from the controls now and closed over.
            AddButton(bar, "登录", delegate { SignIn("正在登录…", AuthClient.Login); });
            AddButton(bar, "注册", delegate
            {
                string invite = inviteCodeBox.Text.Trim();
                bool claim = claimLegacyBox.Checked;
                SignIn("正在注册…", delegate(string host, int listPort, string username, string password)
                {
                    return AuthClient.Register(host, listPort, username, password, invite, claim);
                });
            });
            AddButton(bar, "老玩家认领", delegate { SignIn("正在认领老玩家账号…", AuthClient.ClaimLegacy); });
            AddButton(bar, "检查账号", delegate { CheckAccount(); });
            AddButton(bar, "退出登录", delegate { SignOut(); });
            AddRow(grid, "", bar);
            AddRow(grid, "新密码", newPasswordBox);
            var passwordBar = new FlowLayoutPanel { AutoSize = true };
            AddButton(passwordBar, "修改密码", delegate { ChangePassword(); });
            AddRow(grid, "", passwordBar);
            ShowRecentAccounts();
            // Prefills the account box with the configured player name once the recent list is
            // filled.
            accountBox.Text = cfg.PlayerName;
        }

        private void ShowRecentAccounts()
        {
            accountBox.Items.Clear();
            foreach (string name in cfg.RecentAccounts) accountBox.Items.Add(name);
        }

        private static string AuthError(string error, string code)
        {
            // Falls back to a message built from the code when the server gave no text; code X
            // becomes "认证失败（X）".
            return string.IsNullOrEmpty(error) ? "认证失败（" + code + "）" : error;
        }

        /// <summary>登录 / 注册 / 老玩家认领：成功后保存会话并记住账号。</summary>
        private void SignIn(string busyText, Func<string, int, string, string, AuthSessionResult> call)
        {
            // Validated on the UI thread before any network call; a non-null result is the error
            // text.
            string username = accountBox.Text.Trim();
            string error = LauncherConfigStore.ValidateAccountName(username);
            if (error != null)
            {
                ShowError(error);
                return;
            }
            // All inputs are copied before queuing, since controls may only be read on the UI
            // thread.
            string host = cfg.ServerHost;
            int listPort = cfg.ListPort;
            string password = passwordBox.Text;
            RunInBackground(busyText, delegate
            {
                AuthSessionResult result = call(host, listPort, username, password);
                // Applied on the UI thread even when it failed, so ApplySession also reports
                // errors.
                OnUi(delegate { ApplySession(result, host, listPort, username); });
            });
        }

        private void ApplySession(AuthSessionResult result, string host, int listPort, string username)
        {
            // A failed result leaves the current session as it was.
            if (!result.Ok)
            {
                ShowError(AuthError(result.Error, result.Code));
                return;
            }
            // The server's username wins and the typed name is only a fallback. The server key
            // ties the session to host and list port, so each server keeps its own saved session.
            session = new SavedAccountSession
            {
                Username = string.IsNullOrEmpty(result.Username) ? username : result.Username,
                ServerKey = SecureSessionStore.MakeServerKey(host, listPort),
                SessionToken = result.SessionToken,
                ClaimedLegacy = result.ClaimedLegacy,
                LastLoginAt = result.LastLoginAt,
            };
            // Cleared after success; ChangePassword reads the old password from this same box.
            passwordBox.Text = "";
            // The signed-in name becomes the player name in config and in both text boxes.
            cfg.PlayerName = session.Username;
            playerNameBox.Text = cfg.PlayerName;
            accountBox.Text = cfg.PlayerName;
            string roles = string.Join("、", result.Roles.ConvertAll(role => role.Name).ToArray());
            accountStateLabel.Text = "已登录：" + session.Username + (roles.Length > 0 ? "（角色：" + roles + "）" : "");
            SetStatus(string.IsNullOrEmpty(result.Message) ? "已登录：" + session.Username : result.Message);
            // Written after the in-memory session is set, so a vault or config write failure is
            // reported but the user stays signed in for this run.
            try
            {
                SessionVaultData vault = SecureSessionStore.Load();
                SecureSessionStore.Upsert(vault, session, true);
                SecureSessionStore.Save(vault);
                LauncherConfigStore.Save(rootDir, cfg);
            }
            catch (Exception ex)
            {
                ShowError("保存登录状态失败：" + ex.Message);
            }
            // Re-lists from cfg.RecentAccounts after the save.
            ShowRecentAccounts();
        }

        private void CheckAccount()
        {
            string username = accountBox.Text.Trim();
            string error = LauncherConfigStore.ValidateAccountName(username);
            if (error != null)
            {
                ShowError(error);
                return;
            }
            string host = cfg.ServerHost;
            int listPort = cfg.ListPort;
            RunInBackground("正在检查账号…", delegate
            {
                // Needs only the name, no session.
                AuthCheckResult result = AuthClient.CheckAccount(host, listPort, username);
                if (!result.Ok)
                {
                    ShowError(AuthError(result.Error, result.Code));
                    return;
                }
                // Example: two roles A and B with invites required gives "账号 name：status，角色 2
                // 个（A、B），注册需要邀请码".
                SetStatus("账号 " + username + "：" + result.Status + "，角色 " + result.RoleCount + " 个"
                    + (result.RoleNames.Count > 0 ? "（" + string.Join("、", result.RoleNames.ToArray()) + "）" : "")
                    + (result.InviteRequired ? "，注册需要邀请码" : ""));
            });
        }

        private void ChangePassword()
        {
            if (session == null)
            {
                ShowError("请先登录。");
                return;
            }
            string host = cfg.ServerHost;
            int listPort = cfg.ListPort;
            string token = session.SessionToken;
            string username = session.Username;
            // The old password comes from the sign-in password box; token and name are those of
            // the session at click time.
            string oldPassword = passwordBox.Text;
            string newPassword = newPasswordBox.Text;
            RunInBackground("正在修改密码…", delegate
            {
                AuthSessionResult result = AuthClient.ChangePassword(host, listPort, token, oldPassword, newPassword);
                // When the server returns no new token the existing one is kept, so ApplySession
                // stores a usable session instead of an empty token.
                if (result.Ok && string.IsNullOrEmpty(result.SessionToken)) result.SessionToken = token;
                OnUi(delegate
                {
                    ApplySession(result, host, listPort, username);
                    // Cleared only on success so a failed attempt can be retried without retyping.
                    if (result.Ok) newPasswordBox.Text = "";
                });
            });
        }

        private void SignOut()
        {
            // Nothing to do when not signed in.
            if (session == null) return;
            try
            {
                SessionVaultData vault = SecureSessionStore.Load();
                SecureSessionStore.Remove(vault, session.ServerKey, session.Username);
                SecureSessionStore.Save(vault);
            }
            catch (Exception ex)
            {
                // On a vault failure the in-memory session is kept, so the UI still matches what
                // is stored.
                ShowError("退出登录失败：" + ex.Message);
                return;
            }
            session = null;
            accountStateLabel.Text = "未登录";
            SetStatus("已退出登录。");
        }

        /// <summary>读取认证服务配置；开启自动登录时用 GetMe 恢复该服务器上保存的活动会话。</summary>
        private void ResumeSession()
        {
            string host = cfg.ServerHost;
            int listPort = cfg.ListPort;
            bool autoLogin = cfg.AutoLogin;
            // Dropped up front because after a settings change it may belong to another server.
            session = null;
            accountStateLabel.Text = "未登录";
            RunInBackground("正在连接认证服务…", delegate
            {
                AuthConfigResult config = AuthClient.GetConfig(host, listPort);
                // Summarises the three flags, or the error when the config call failed; auto-login
                // is still attempted in that case.
                SetStatus(!config.Ok ? "认证服务不可用：" + config.Error
                    : (config.AuthEnabled ? "账号系统已开启" : "账号系统未开启")
                        + (config.RequireAuth ? "，启动游戏需要登录" : "")
                        + (config.InviteRequired ? "，注册需要邀请码" : ""));
                if (!autoLogin) return;
                // Only a session saved for this host and list port is resumed; GetMe must accept
                // its token before it is applied.
                SavedAccountSession saved = SecureSessionStore.FindActive(SecureSessionStore.Load(), SecureSessionStore.MakeServerKey(host, listPort));
                if (saved == null) return;
                AuthSessionResult me = AuthClient.GetMe(host, listPort, saved.SessionToken);
                if (!me.Ok)
                {
                    SetStatus("自动登录失败：" + AuthError(me.Error, me.Code));
                    return;
                }
                // The saved username is the fallback when GetMe returns none.
                OnUi(delegate { ApplySession(me, host, listPort, saved.Username); });
            });
        }

        protected override void OnShown(EventArgs e)
        {
            // Runs after the window is first shown, so a handle exists and OnUi posts are not
            // dropped.
            base.OnShown(e);
            ResumeSession();
            // false marks the automatic check, whose failures go only to the status bar.
            CheckForUpdate(false);
        }

        private void BuildInstallPage()
        {
            TableLayoutPanel grid;
            AddPage("游戏安装", out grid);
            installDirLabel.AutoSize = true;
            installStateLabel.AutoSize = true;
            AddRow(grid, "安装目录", installDirLabel);
            var dirBar = new FlowLayoutPanel { AutoSize = true };
            AddButton(dirBar, "选择目录…", delegate { PickInstallDir(); });
            AddButton(dirBar, "自动查找已有游戏", delegate { AutoLocateGame(); });
            AddRow(grid, "", dirBar);
            AddRow(grid, "安装状态", installStateLabel);
            AddRow(grid, "进度", installProgress);
            var bar = new FlowLayoutPanel { AutoSize = true };
            AddButton(bar, "安装 / 继续安装", delegate { RunInstall(false); });
            AddButton(bar, "完整校验与修复", delegate { RunInstall(true); });
            AddButton(bar, "取消", delegate { if (installCancel != null) installCancel.Cancel(); });
            AddButton(bar, "卸载游戏", delegate { Uninstall(); });
            AddRow(grid, "", bar);
            var patchBar = new FlowLayoutPanel { AutoSize = true };
            AddButton(patchBar, "同步补丁", delegate { SyncPatches(false); });
            AddButton(patchBar, "校验并修复补丁", delegate { SyncPatches(true); });
            AddRow(grid, "补丁", patchBar);
            RefreshInstallState();
        }

        /// <summary>设置中的安装目录；未设置时用默认目录。</summary>
        private string InstallDir()
        {
            // A configured directory wins; otherwise the default is used, and an empty string is
            // returned if even that throws.
            if (!string.IsNullOrWhiteSpace(cfg.GameInstallDir)) return cfg.GameInstallDir;
            try { return GameInstaller.GetDefaultInstallDir(); }
            catch (Exception ex) { SetStatus(ex.Message); return ""; }
        }

        private void RefreshInstallState()
        {
            string dir = InstallDir();
            installDirLabel.Text = dir;
            try
            {
                // Shows installed with optional version, a resumable partial download, or not
                // installed; an exception shows its message instead.
                LocalInstallState state = GameInstaller.InspectLocalInstall(dir);
                installStateLabel.Text = state.installed ? "已安装" + (state.version.Length > 0 ? " 版本 " + state.version : "")
                    : state.hasPartialDownload ? "下载未完成，可继续安装" : "未安装";
            }
            catch (Exception ex)
            {
                installStateLabel.Text = ex.Message;
            }
        }

        private void UseInstallDir(string dir)
        {
            // The settings box is updated too, so a later SaveSettings writes this directory back
            // rather than the old text.
            cfg.GameInstallDir = dir;
            gameInstallDirBox.Text = dir;
            try { LauncherConfigStore.Save(rootDir, cfg); }
            catch (Exception ex) { ShowError("保存设置失败：" + ex.Message); }
            RefreshInstallState();
        }

        /// <summary>选择目录：已有游戏直接使用，否则须通过安装目录检查。</summary>
        private void PickInstallDir()
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择游戏安装目录（已有游戏可选其目录或 client 目录）" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The selected path is normalized before any check, and the normalized path is
                // what gets stored.
                string dir = GameInstaller.NormalizeLocatedGameDir(dialog.SelectedPath);
                // An existing installation is accepted as is; otherwise the folder must pass
                // CheckDirectory, whose returned path replaces the chosen one.
                if (!GameInstaller.InspectLocalInstall(dir).installed)
                {
                    DirectoryCheckInfo check = GameInstaller.CheckDirectory(dir);
                    if (!check.valid)
                    {
                        ShowError(check.error);
                        return;
                    }
                    dir = check.path;
                    // freeBytes >> 30 gives whole gibibytes rounded down: 5,500,000,000 bytes
                    // shows as 5 GB.
                    SetStatus("安装目录可用空间 " + (check.freeBytes >> 30) + " GB");
                }
                UseInstallDir(dir);
            }
        }

        private void AutoLocateGame()
        {
            RunInBackground("正在查找已安装的游戏…", delegate
            {
                // An empty string means nothing was found.
                string found = GameInstaller.TryAutoLocateExistingGame(rootDir);
                if (found.Length == 0)
                {
                    SetStatus("未找到已安装的游戏。");
                    return;
                }
                OnUi(delegate { UseInstallDir(found); SetStatus("已找到游戏：" + found); });
            });
        }

        /// <summary>安装（断点续传）或完整校验修复，进度显示在进度条和状态栏。</summary>
        private void RunInstall(bool verify)
        {
            // A non-null token means a task is running, which also keeps install and verify from
            // overlapping.
            if (installCancel != null)
            {
                SetStatus("安装任务正在进行中。");
                return;
            }
            string dir = InstallDir();
            // For a first install with no configured directory, the default is saved to config so
            // later installs and launches use the same place.
            if (!verify && string.IsNullOrWhiteSpace(cfg.GameInstallDir) && dir.Length > 0) UseInstallDir(dir);
            string cdnBaseUrl = cfg.CdnBaseUrl;
            int concurrency = cfg.DownloadConcurrency;
            installCancel = new CancellationTokenSource();
            CancellationToken ct = installCancel.Token;
            Action<InstallProgressSnapshot> onProgress = delegate(InstallProgressSnapshot p)
            {
                OnUi(delegate
                {
                    // Bytes are shown in MiB: 52,428,800 of 104,857,600 prints 50.0/100.0 MB;
                    // percent is clamped to the bar's range.
                    installProgress.Value = (int)Math.Max(0, Math.Min(100, p.percent));
                    SetStatus(string.Format("{0}  {1:F1}/{2:F1} MB  {3:F1} MB/s  剩余 {4} 秒  {5}/{6}",
                        p.message, p.downloadedBytes / 1048576.0, p.totalBytes / 1048576.0, p.speedBytesPerSec / 1048576.0, p.etaSeconds, p.completedParts, p.totalParts));
                });
            };
            // Unlike concurrency, the limit is read from cfg on every call, so a limit saved
            // during a download can apply without restarting it.
            Func<int> speedLimit = delegate { return cfg.DownloadSpeedLimitMBps; };
            RunInBackground(verify ? "正在校验游戏文件…" : "正在获取游戏清单…", delegate
            {
                try
                {
                    GameManifest manifest = GameInstaller.FetchRemoteManifest(cdnBaseUrl);
                    Task task = verify
                        ? GameInstaller.VerifyAndRepairAsync(dir, manifest, cdnBaseUrl, speedLimit, concurrency, ct, onProgress)
                        : GameInstaller.InstallOrResumeAsync(dir, manifest, cdnBaseUrl, speedLimit, concurrency, ct, onProgress);
                    // Blocks this pool thread until done; GetResult rethrows the task's own
                    // exception, not an AggregateException, so the cancel catch below sees
                    // OperationCanceledException.
                    task.GetAwaiter().GetResult();
                    SetStatus(verify ? "校验完成，游戏文件完整。" : "游戏安装完成，版本 " + manifest.Version);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation gets a status only; other exceptions still run the finally
                    // block and then reach RunInBackground, which shows a warning box.
                    SetStatus("已取消，下次可继续安装。");
                }
                finally
                {
                    // Disposal and reset are posted to the UI thread, keeping every access to
                    // installCancel on that thread alongside the Cancel button and RunInstall.
                    OnUi(delegate
                    {
                        installCancel.Dispose();
                        installCancel = null;
                        RefreshInstallState();
                    });
                }
            });
        }

        private void SyncPatches(bool forceVerifyAll)
        {
            string gameDir = InstallDir();
            string host = cfg.ServerHost;
            int listPort = cfg.ListPort;
            string cdnBaseUrl = cfg.CdnBaseUrl;
            RunInBackground("正在同步补丁…", delegate
            {
                // Integer division: 3 of 8 gives 37; a total of 0 gives 0 instead of dividing by
                // zero.
                SyncResult result = PatchSync.SyncPatches(gameDir, host, listPort, forceVerifyAll, delegate(int current, int total, string text)
                {
                    OnUi(delegate { installProgress.Value = total > 0 ? current * 100 / total : 0; });
                    SetStatus(text);
                }, cdnBaseUrl);
                // The result's message replaces the per-file progress text.
                SetStatus(result.Message);
            });
        }

        private void Uninstall()
        {
            string dir = InstallDir();
            // Shows the target directory; any answer other than Yes cancels.
            if (MessageBox.Show(this, "确定卸载 " + dir + " 中的游戏文件吗？", "卸载游戏", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            RunInBackground("正在卸载游戏…", delegate
            {
                GameInstaller.UninstallGame(dir);
                SetStatus("游戏已卸载。");
                // State is refreshed on the UI thread once removal returns.
                OnUi(RefreshInstallState);
            });
        }

        private void BuildToolsPage()
        {
            TableLayoutPanel grid;
            AddPage("工具", out grid);
            var bar = new FlowLayoutPanel { AutoSize = true };
            AddButton(bar, "检查启动器更新", delegate { CheckForUpdate(true); });
            AddButton(bar, "导出诊断包", delegate
            {
                string gameDir = InstallDir();
                RunInBackground("正在导出诊断包…", delegate
                {
                    // Runs in the background; the zip path is reported and then revealed in
                    // Explorer.
                    string zip = DiagnosticsAndUtils.ExportDiagnosticZip(rootDir, gameDir);
                    SetStatus("诊断包已导出：" + zip);
                    DiagnosticsAndUtils.RevealFileInExplorer(zip);
                });
            });
            // These tools run on the UI thread through RunTool, which turns exceptions into a
            // warning box; the URL is read from cfg at click time.
            AddButton(bar, "打开官网", delegate { RunTool(delegate { DiagnosticsAndUtils.OpenHttpUrl(cfg.WebsiteUrl); }); });
            AddButton(bar, "创建桌面快捷方式", delegate
            {
                RunTool(delegate { DiagnosticsAndUtils.CreateDesktopShortcut(rootDir, Application.ExecutablePath); SetStatus("已创建桌面快捷方式。"); });
            });
            AddButton(bar, "打开游戏目录", delegate { RunTool(delegate { DiagnosticsAndUtils.OpenFolder(InstallDir()); }); });
            AddButton(bar, "显卡信息", delegate
            {
                RunInBackground("正在检测显卡…", delegate
                {
                    GpuSummary gpu = GpuPreferenceHelper.DetectGpuSummary();
                    // Empty adapter list shows "未检测到"; empty discrete or integrated names are left
                    // out.
                    SetStatus((gpu.isHybrid ? "混合显卡：" : "显卡：") + (gpu.adapters.Length > 0 ? string.Join("、", gpu.adapters) : "未检测到")
                        + (gpu.discreteGpu.Length > 0 ? "；独显 " + gpu.discreteGpu : "") + (gpu.integratedGpu.Length > 0 ? "；集显 " + gpu.integratedGpu : ""));
                });
            });
            AddRow(grid, "", bar);
        }

        private void RunTool(Action tool)
        {
            try { tool(); }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        /// <summary>检查启动器更新；用户同意后下载、校验并重启到新版本。启动时的自动检查只在状态栏报告失败。</summary>
        private void CheckForUpdate(bool manual)
        {
            string host = cfg.ServerHost;
            int listPort = cfg.ListPort;
            string cdnBaseUrl = cfg.CdnBaseUrl;
            // Settings and executable path are copied for the background check.
            string exePath = Application.ExecutablePath;
            RunInBackground("正在检查启动器更新…", delegate
            {
                LauncherUpdateInfo update;
                // For the automatic check a failure only sets the status; for a manual one the
                // filter lets the exception reach RunInBackground, which shows an error box.
                try { update = SelfUpdater.CheckForUpdate(host, listPort, exePath, cdnBaseUrl); }
                catch (Exception ex) when (!manual)
                {
                    SetStatus("检查启动器更新失败：" + ex.Message);
                    return;
                }
                if (!update.Available)
                {
                    SetStatus("没有可用的启动器更新。");
                    return;
                }
                // The prompt is a modal box, so it is posted to the UI thread.
                OnUi(delegate { OfferUpdate(update, exePath); });
            });
        }

        private void OfferUpdate(LauncherUpdateInfo update, string exePath)
        {
            // Release notes are appended only when non-empty.
            string text = "发现启动器新版本 " + update.Version + (update.Notes.Length > 0 ? "：\n" + update.Notes : "") + "\n\n是否立即更新并重启启动器？";
            if (MessageBox.Show(this, text, "启动器更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            RunInBackground("正在下载启动器更新…", delegate
            {
                // The last callback closes for real: exiting is set so the close-to-tray path does
                // not hide the window instead.
                SelfUpdater.DownloadAndRestart(update, exePath, rootDir, delegate(int percent, string message)
                {
                    SetStatus(message + " " + percent + "%");
                }, delegate { OnUi(delegate { exiting = true; Close(); }); });
            });
        }

        private void BuildSettingsPage()
        {
            TableLayoutPanel grid;
            AddPage("设置", out grid);
            // Ranges are set before LoadSettingsIntoControls because SetClamped clamps against
            // them: ports 1..65535, concurrency 1..8, speed limit 0..1000.
            gamePortBox.Maximum = listPortBox.Maximum = 65535;
            gamePortBox.Minimum = listPortBox.Minimum = 1;
            speedLimitBox.Maximum = 1000;
            concurrencyBox.Minimum = 1;
            concurrencyBox.Maximum = 8;
            monitorBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // On failure the list stays empty and the monitor box has no items.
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
            // FindIndex returns -1 when the saved monitor is not listed, which clears the
            // selection; SaveSettings then keeps the old MonitorIndex.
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
            // Example: a stored port of 0 shows as 1 and 70000 as 65535, so out-of-range config
            // values cannot make Value throw.
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }

        /// <summary>校验并保存界面上的设置；未在界面上显示的字段保持加载时的值。</summary>
        private bool SaveSettings()
        {
            string host = serverHostBox.Text.Trim();
            int gamePort = (int)gamePortBox.Value;
            int listPort = (int)listPortBox.Value;
            // Checked before cfg is touched, so rejected input leaves the config unchanged.
            string error = LauncherConfigStore.ValidateServerInputs(host, gamePort, listPort);
            // Taken before cfg changes, for the comparison after saving.
            string oldServerKey = SecureSessionStore.MakeServerKey(cfg.ServerHost, cfg.ListPort);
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
            // Written only when a monitor is selected.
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
            RefreshInstallState();
            // A new host or list port means a different saved session, so sign-in is
            // re-established; changing only the game port does not trigger this.
            if (oldServerKey != SecureSessionStore.MakeServerKey(cfg.ServerHost, cfg.ListPort)) ResumeSession();
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close with CloseToTray on and no exit requested becomes hiding; other
            // close reasons, such as Windows shutdown, close normally.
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
                // Unregistered first so no further wake callback is queued against a disposed
                // event or form; the tray icon is hidden before disposal so it leaves the
                // notification area.
                wakeWait.Unregister(null);
                relay.Dispose();
                wakeEvent.Dispose();
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
