/*
 * STAND-IN: this is not the game client. It is a small stand-in for client\lifeafter.exe, so the
 * launcher's Launch, FindRunningClientProcess, BringProcessToFront and relay steps have a process.
 * It logs what Launch hands it (the MRZH_* environment, lan_config.json at MRZH_BACKUP_ROOT and
 * the rendered Documents\script\init.py beside the exe), sends one line over TCP and one datagram
 * over UDP to the launcher's relay on 127.0.0.1 at the game port, logs the echoes to
 * standin_client.log beside the exe, and shows a small window until it is closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LifeafterStandIn
{
    internal static class Program
    {
        private static readonly object LogLock = new object();
        private static string logPath;
        private static volatile string status = "启动中…";

        [STAThread]
        private static int Main()
        {
            string exeDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
            logPath = Path.Combine(exeDir, "standin_client.log");
            try { File.WriteAllText(logPath, "", new UTF8Encoding(false)); } catch { }
            Log("lifeafter stand-in started pid=" + Process.GetCurrentProcess().Id + " dir=" + exeDir + " cwd=" + Environment.CurrentDirectory);

            // The exchange runs beside the window, so the window shows at once and a missing
            // display does not stop the exchange.
            Thread worker = new Thread(delegate() { Exchange(exeDir); });
            worker.IsBackground = true;
            worker.Start();

            try
            {
                Application.EnableVisualStyles();
                using (Form form = new Form())
                using (Label label = new Label())
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                {
                    form.Text = "lifeafter stand-in";
                    form.ClientSize = new System.Drawing.Size(420, 120);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    label.Dock = DockStyle.Fill;
                    label.Padding = new Padding(8);
                    label.Text = status;
                    form.Controls.Add(label);
                    timer.Interval = 300;
                    timer.Tick += delegate { if (label.Text != status) label.Text = status; };
                    timer.Start();
                    Application.Run(form);
                }
                Log("window closed, exiting");
                return 0;
            }
            catch (Exception ex)
            {
                Log("ERROR: cannot show window: " + ex.Message);
                worker.Join(15000);
                return 1;
            }
        }

        private static void Exchange(string exeDir)
        {
            try
            {
                List<string> names = new List<string>();
                foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
                {
                    string key = e.Key.ToString();
                    if (key.StartsWith("MRZH_", StringComparison.OrdinalIgnoreCase))
                        names.Add(key);
                }
                names.Sort(StringComparer.Ordinal);
                foreach (string key in names)
                    Log("ENV " + key + "=" + Environment.GetEnvironmentVariable(key));

                // The launcher sends the account name as Base64 of its UTF-8 bytes.
                string account = "";
                string b64 = Environment.GetEnvironmentVariable("MRZH_ACCOUNT_B64");
                if (!string.IsNullOrEmpty(b64))
                {
                    try { account = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
                    catch (FormatException) { Log("WARNING: MRZH_ACCOUNT_B64 is not Base64"); }
                }
                string ticket = Environment.GetEnvironmentVariable("MRZH_LAUNCH_TICKET") ?? "";
                Log("ACCOUNT " + (account.Length > 0 ? account : "(none)"));
                Log("TICKET " + (ticket.Length > 0 ? ticket : "(none)"));

                // lan_config.json is written at the runtime root, which Launch also passes as
                // MRZH_BACKUP_ROOT; without it the parent of the client folder is used.
                string root = Environment.GetEnvironmentVariable("MRZH_BACKUP_ROOT");
                if (string.IsNullOrEmpty(root))
                    root = Path.GetDirectoryName(exeDir);
                string host = "127.0.0.1";
                int gamePort = 0;
                string lanPath = Path.Combine(root, "lan_config.json");
                if (File.Exists(lanPath))
                {
                    Dictionary<string, object> lan = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(lanPath, Encoding.UTF8));
                    foreach (KeyValuePair<string, object> kv in lan)
                        Log("LAN_CONFIG " + kv.Key + "=" + kv.Value);
                    if (lan.ContainsKey("relay_listen") && lan["relay_listen"] != null)
                        host = lan["relay_listen"].ToString();
                    if (lan.ContainsKey("game_port") && lan["game_port"] != null)
                        int.TryParse(lan["game_port"].ToString(), out gamePort);
                }
                else
                {
                    Log("WARNING: no lan_config.json at " + lanPath);
                }

                // init.py is rendered beside the exe; its GAME_PORT wins over lan_config.json,
                // as it is what the game script would use.
                string initPath = Path.Combine(exeDir, "Documents", "script", "init.py");
                if (File.Exists(initPath))
                {
                    foreach (string raw in File.ReadAllLines(initPath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        Log("INIT_PY " + line);
                        int eq = line.IndexOf('=');
                        int port;
                        if (eq > 0 && line.Substring(0, eq).Trim() == "GAME_PORT" && int.TryParse(line.Substring(eq + 1).Trim(), out port))
                            gamePort = port;
                    }
                }
                else
                {
                    Log("WARNING: no init.py at " + initPath);
                }

                string clientConfig = Path.Combine(exeDir, "Documents", "configs", "clientconfig");
                if (File.Exists(clientConfig))
                    Log("CLIENTCONFIG " + File.ReadAllText(clientConfig, Encoding.UTF8));

                if (gamePort <= 0)
                {
                    gamePort = 4010;
                    Log("WARNING: no game port given, using " + gamePort);
                }

                status = "连接 " + host + ":" + gamePort + " …";
                string tcp = TryTcp(host, gamePort, "HELLO lifeafter-standin account=" + account);
                string udp = TryUdp(host, gamePort, "PING lifeafter-standin account=" + account);
                status = "账号: " + (account.Length > 0 ? account : "(none)") + "\r\n" +
                    "TCP " + host + ":" + gamePort + " " + tcp + "\r\n" +
                    "UDP " + host + ":" + gamePort + " " + udp;
                Log("RESULT tcp=" + tcp + " udp=" + udp);
            }
            catch (Exception ex)
            {
                status = "出错: " + ex.Message;
                Log("ERROR: " + ex);
            }
        }

        private static string TryTcp(string host, int port, string message)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;
                    client.Connect(host, port);
                    NetworkStream stream = client.GetStream();
                    byte[] data = Encoding.UTF8.GetBytes(message + "\n");
                    stream.Write(data, 0, data.Length);
                    Log("TCP sent " + message);
                    string reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
                    if (reply == null)
                    {
                        Log("TCP closed without reply");
                        return "no reply";
                    }
                    Log("TCP echo " + reply);
                    return reply == message ? "echo ok" : "reply differs";
                }
            }
            catch (Exception ex)
            {
                Log("TCP error: " + ex.Message);
                return "error";
            }
        }

        private static string TryUdp(string host, int port, string message)
        {
            try
            {
                using (UdpClient client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = 5000;
                    client.Connect(host, port);
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    client.Send(data, data.Length);
                    Log("UDP sent " + message);
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    string reply = Encoding.UTF8.GetString(client.Receive(ref from));
                    Log("UDP echo " + reply + " from " + from);
                    return reply == message ? "echo ok" : "reply differs";
                }
            }
            catch (Exception ex)
            {
                Log("UDP error: " + ex.Message);
                return "error";
            }
        }

        private static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            lock (LogLock)
            {
                try { File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            }
        }
    }
}
