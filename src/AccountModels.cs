/*
 * Keeps the current Windows user's saved login sessions, keyed by server and username, in a file
 * encrypted with DPAPI. Load decrypts and parses the file. DeserializeVault also moves accounts
 * from the previous official host to the current default host. Callers change the in-memory
 * SessionVaultData through Upsert and Remove, then call Save, which writes a temp file and swaps
 * it in. ForServer, Find and FindActive look accounts up by a key that MakeServerKey builds.
 * FileLock guards only file access, not the in-memory vault.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MivaFen.Core
{
    /// <summary>
    /// One saved login, identified by ServerKey plus Username; entries with a blank username or
    /// token are dropped on both load and save.
    /// </summary>
    internal sealed class SavedAccountSession
    {
        public bool ClaimedLegacy;
        public string Username = "";
        public string ServerKey = "";
        public string SessionToken = "";
        public string LastLoginAt = "";
    }

    /// <summary>
    /// ActiveUsername and ActiveServerKey together point at the account to restore; Accounts holds
    /// the most recently upserted entry first.
    /// </summary>
    internal sealed class SessionVaultData
    {
        public string ActiveUsername = "";
        public string ActiveServerKey = "";
        public List<SavedAccountSession> Accounts = new List<SavedAccountSession>();
    }

    internal static class SecureSessionStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing it makes existing vault files
        /// unreadable, and Load then returns an empty vault.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelromexGames.Kuaile101.SessionVault.v1");
        /// <summary>
        /// Serializes Load and Save within the process, so two saves never race on the same .tmp
        /// path.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// Creates the data directory on every call so Save always has a parent folder to write
        /// into.
        /// </summary>
        private static string VaultPath()
        {
            string dir = LauncherConfigStore.LauncherDataDir;
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "sessions.dat");
        }

        /// <summary>
        /// Trims and lowercases the host so keys compare with plain ==; for example " Host.LAN "
        /// and 7000 give "host.lan:7000".
        /// </summary>
        public static string MakeServerKey(string host, int listPort)
        {
            return host.Trim().ToLowerInvariant() + ":" + listPort.ToString(CultureInfo.InvariantCulture);
        }

        public static SessionVaultData Load()
        {
            lock (FileLock)
            {
                string path = VaultPath();
                if (!File.Exists(path))
                {
                    return new SessionVaultData();
                }
                try
                {
                    byte[] encrypted = File.ReadAllBytes(path);
                    byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                    return DeserializeVault(Encoding.UTF8.GetString(plain));
                }
                catch
                {
                    return new SessionVaultData();
                }
            }
        }

        /// <summary>
        /// Builds a vault from JSON, keeps only account rows with both a username and a token, then
        /// merges the previous official host's accounts into the current default host.
        /// </summary>
        internal static SessionVaultData DeserializeVault(string json)
        {
            var vault = new SessionVaultData();
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (data == null) return vault;
            vault.ActiveUsername = ReadText(data, "active_username");
            // Lowercased so stored keys match MakeServerKey output, which ForServer compares with
            // ==.
            vault.ActiveServerKey = ReadText(data, "active_server_key").ToLowerInvariant();
            object rawAccounts;
            // A missing or non-array "accounts" value still keeps the active fields read above,
            // but the vault has no accounts.
            if (!data.TryGetValue("accounts", out rawAccounts) || !(rawAccounts is IList)) return vault;
            foreach (object raw in (IList)rawAccounts)
            {
                // JavaScriptSerializer returns Dictionary<string, object> for JSON objects; any
                // other element is skipped.
                var row = raw as Dictionary<string, object>;
                if (row == null) continue;
                var username = ReadText(row, "username");
                var token = ReadText(row, "session_token");
                if (username.Length == 0 || token.Length == 0) continue;
                bool claimed;
                // The flag is saved as a JSON boolean, whose ToString gives "True" or "False",
                // which TryParse accepts; anything else leaves it false.
                bool.TryParse(ReadText(row, "claimed_legacy"), out claimed);
                vault.Accounts.Add(new SavedAccountSession
                {
                    Username = username,
                    ServerKey = ReadText(row, "server_key").ToLowerInvariant(),
                    SessionToken = token,
                    ClaimedLegacy = claimed,
                    LastLoginAt = ReadText(row, "last_login_at"),
                });
            }
            // Migration example: (alice, previous), (alice, current) and (bob, previous) become
            // (alice, current) and (bob, current). Alice's old-host copy is dropped because a
            // current-host copy exists.
            var previous = MakeServerKey(LauncherConfigStore.PreviousOfficialHost, LauncherConfigStore.DefaultListPort);
            var current = MakeServerKey(LauncherConfigStore.DefaultHost, LauncherConfigStore.DefaultListPort);
            // Takes the set of current-host usernames before anything is changed, so the removal
            // below does not depend on the rekeying.
            var currentUsers = new HashSet<string>(ForServer(vault, current).Select(account => account.Username));
            vault.Accounts.RemoveAll(account => account.ServerKey == previous && currentUsers.Contains(account.Username));
            // Changing only ServerKey does not alter the list, so iterating the lazy ForServer
            // query here is valid. The removal above ensures no duplicate username exists after
            // rekeying.
            foreach (SavedAccountSession account in ForServer(vault, previous)) account.ServerKey = current;
            if (vault.ActiveServerKey == previous) vault.ActiveServerKey = current;
            return vault;
        }

        /// <summary>
        /// Returns the trimmed text, or "" for a missing or null field, so callers never see null.
        /// </summary>
        private static string ReadText(Dictionary<string, object> data, string field)
        {
            object value;
            return data.TryGetValue(field, out value) && value != null ? value.ToString().Trim() : "";
        }

        /// <summary>
        /// Unlike Load, lets serialization, encryption and IO exceptions propagate to the caller.
        /// </summary>
        public static void Save(SessionVaultData vault)
        {
            lock (FileLock)
            {
                byte[] plain = Encoding.UTF8.GetBytes(SerializeVault(vault));
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                string path = VaultPath();
                string tempPath = path + ".tmp";
                File.WriteAllBytes(tempPath, encrypted);
                if (File.Exists(path))
                {
                    // Replace swaps the new content in, so the file never goes missing; no backup
                    // is kept.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
        }

        /// <summary>
        /// Trims usernames and tokens, and skips null rows and rows with a blank username or token;
        /// a null vault serializes as an empty one.
        /// </summary>
        internal static string SerializeVault(SessionVaultData vault)
        {
            if (vault == null) vault = new SessionVaultData();
            var rows = new List<Dictionary<string, object>>();
            foreach (SavedAccountSession account in vault.Accounts)
            {
                if (account == null || string.IsNullOrWhiteSpace(account.Username) || string.IsNullOrWhiteSpace(account.SessionToken)) continue;
                rows.Add(new Dictionary<string, object>
                {
                    { "username", account.Username.Trim() },
                    { "server_key", account.ServerKey ?? "" },
                    { "session_token", account.SessionToken.Trim() },
                    { "claimed_legacy", account.ClaimedLegacy },
                    { "last_login_at", account.LastLoginAt ?? "" },
                });
            }
            var data = new Dictionary<string, object>
            {
                { "active_username", vault.ActiveUsername ?? "" },
                { "active_server_key", vault.ActiveServerKey ?? "" },
                { "accounts", rows },
            };
            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Removes any entry with the same server key and trimmed username, then inserts a copy at
        /// the front, keeping the newest ten. It ignores a blank username or server key; a blank
        /// token is kept in memory but dropped by SerializeVault.
        /// </summary>
        public static void Upsert(SessionVaultData vault, SavedAccountSession session, bool setActive)
        {
            if (vault == null || session == null || string.IsNullOrWhiteSpace(session.Username) || string.IsNullOrEmpty(session.ServerKey))
            {
                return;
            }
            string clean = session.Username.Trim();
            // Matching is exact and case-sensitive on both the server key and the trimmed
            // username.
            vault.Accounts.RemoveAll(a => a.ServerKey == session.ServerKey && a.Username == clean);
            vault.Accounts.Insert(0, new SavedAccountSession
            {
                Username = clean,
                ServerKey = session.ServerKey,
                SessionToken = session.SessionToken,
                ClaimedLegacy = session.ClaimedLegacy,
                LastLoginAt = session.LastLoginAt,
            });
            // For example, with 11 entries, index 10, the least recently upserted, is removed.
            if (vault.Accounts.Count > 10)
            {
                vault.Accounts.RemoveRange(10, vault.Accounts.Count - 10);
            }
            if (setActive)
            {
                vault.ActiveUsername = clean;
                vault.ActiveServerKey = session.ServerKey;
            }
        }

        /// <summary>
        /// Compares keys with exact ==, so keys must come from MakeServerKey; the result is
        /// evaluated lazily against the live list.
        /// </summary>
        public static IEnumerable<SavedAccountSession> ForServer(SessionVaultData vault, string serverKey)
        {
            if (vault == null || string.IsNullOrEmpty(serverKey)) return Enumerable.Empty<SavedAccountSession>();
            return vault.Accounts.Where(account => account.ServerKey == serverKey);
        }

        public static SavedAccountSession Find(SessionVaultData vault, string serverKey, string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return null;
            string clean = username.Trim();
            // Username matching is case-sensitive after trimming.
            return ForServer(vault, serverKey).FirstOrDefault(account => account.Username == clean);
        }

        /// <summary>
        /// Returns null unless the active key is exactly the requested one, so an active account on
        /// another server is never returned.
        /// </summary>
        public static SavedAccountSession FindActive(SessionVaultData vault, string serverKey)
        {
            if (vault == null || vault.ActiveServerKey != serverKey) return null;
            return Find(vault, serverKey, vault.ActiveUsername);
        }

        /// <summary>
        /// Also clears the active pointer when it named the removed account, so FindActive returns
        /// null afterwards.
        /// </summary>
        public static void Remove(SessionVaultData vault, string serverKey, string username)
        {
            if (vault == null || string.IsNullOrEmpty(serverKey) || string.IsNullOrWhiteSpace(username)) return;
            string clean = username.Trim();
            vault.Accounts.RemoveAll(a => a.ServerKey == serverKey && a.Username == clean);
            if (vault.ActiveServerKey == serverKey && vault.ActiveUsername == clean)
            {
                vault.ActiveUsername = "";
                vault.ActiveServerKey = "";
            }
        }
    }
}
