/*
 * Checks the account client against the test server at Host and ListPort, and the local session
 * vault. The first test walks one new account through register, sign-in, password change and
 * launch ticket, then stores its session in the vault and reads it back. The second test covers an
 * account the server reports as legacy. The third test builds a vault in memory and checks that a
 * serialize and deserialize round trip moves sessions keyed to the previous official server onto
 * the current server's key. The first test expects "bob" to be available, so it can pass only once
 * against the same server data.
 */
using MivaFen.Core;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class AccountTests
    {
        [Test]
        public void RegisterSignInChangePasswordAndTicket()
        {
            Assert.IsTrue(AuthClient.GetConfig(Host, ListPort).AuthEnabled);
            Assert.AreEqual("available", AuthClient.CheckAccount(Host, ListPort, "bob").Status);
            var reg = AuthClient.Register(Host, ListPort, "bob", "secret1", "", false);
            Assert.IsTrue(reg.Ok, reg.Error);
            // A second registration of the same name must fail.
            Assert.IsFalse(AuthClient.Register(Host, ListPort, "bob", "secret1", "", false).Ok);

            var login = AuthClient.Login(Host, ListPort, "bob", "secret1");
            Assert.IsTrue(login.Ok, login.Error);
            Assert.AreEqual("bob", AuthClient.GetMe(Host, ListPort, login.SessionToken).Username);
            Assert.IsTrue(AuthClient.ChangePassword(Host, ListPort, login.SessionToken, "secret1", "secret2").Ok);
            // After the change, the old password must be refused, and the error text must contain
            // 密码.
            var wrong = AuthClient.Login(Host, ListPort, "bob", "secret1");
            Assert.IsFalse(wrong.Ok);
            StringAssert.Contains("密码", wrong.Error);

            // This uses the token issued before the password change, so the test expects that
            // session to stay valid after ChangePassword.
            var ticket = AuthClient.IssueLaunchTicket(Host, ListPort, login.SessionToken);
            Assert.IsTrue(ticket.Ok, ticket.Error);
            Assert.AreEqual("bob", ticket.Account);
            // A token the server never issued must not get a ticket.
            Assert.IsFalse(AuthClient.IssueLaunchTicket(Host, ListPort, "not-a-token").Ok);

            string key = SecureSessionStore.MakeServerKey(Host, ListPort);
            var vault = SecureSessionStore.Load();
            // Upsert is called with true here, and the later FindActive call on a fresh Load finds
            // this session by server key alone.
            SecureSessionStore.Upsert(vault, new SavedAccountSession { Username = "bob", ServerKey = key, SessionToken = login.SessionToken }, true);
            SecureSessionStore.Save(vault);
            // The vault comes from Load after Save, so this checks that the session survives the
            // store's own storage and not only the in-memory object.
            Assert.AreEqual(login.SessionToken, SecureSessionStore.FindActive(SecureSessionStore.Load(), key).SessionToken);
        }

        [Test]
        public void LegacyAccountIsClaimedOnce()
        {
            // The legacy name cannot sign in before it is claimed, whatever password is given.
            Assert.AreEqual("legacy", AuthClient.CheckAccount(Host, ListPort, "veteran").Status);
            Assert.IsFalse(AuthClient.Login(Host, ListPort, "veteran", "whatever1").Ok);
            var claim = AuthClient.ClaimLegacy(Host, ListPort, "veteran", "claimed1");
            Assert.IsTrue(claim.Ok, claim.Error);
            // The claim must report ClaimedLegacy and exactly one role.
            Assert.IsTrue(claim.ClaimedLegacy);
            Assert.AreEqual(1, claim.Roles.Count);
            // A second claim fails even with a different password, and the password set by the
            // first claim then signs in.
            Assert.IsFalse(AuthClient.ClaimLegacy(Host, ListPort, "veteran", "claimed2").Ok);
            Assert.IsTrue(AuthClient.Login(Host, ListPort, "veteran", "claimed1").Ok);
        }

        [Test]
        public void VaultMovesSessionsOfThePreviousOfficialServer()
        {
            string previous = SecureSessionStore.MakeServerKey(LauncherConfigStore.PreviousOfficialHost, LauncherConfigStore.DefaultListPort);
            string current = SecureSessionStore.MakeServerKey(LauncherConfigStore.DefaultHost, LauncherConfigStore.DefaultListPort);
            // The active user is set directly on the vault, so the three Upserts below pass false.
            var vault = new SessionVaultData { ActiveUsername = "old", ActiveServerKey = previous };
            SecureSessionStore.Upsert(vault, new SavedAccountSession { Username = "old", ServerKey = previous, SessionToken = "t-old" }, false);
            SecureSessionStore.Upsert(vault, new SavedAccountSession { Username = "both", ServerKey = previous, SessionToken = "t-stale" }, false);
            SecureSessionStore.Upsert(vault, new SavedAccountSession { Username = "both", ServerKey = current, SessionToken = "t-new" }, false);

            // Traced: the vault goes in with old@previous, both@previous (t-stale) and
            // both@current (t-new). After the round trip it holds two accounts: old is moved to
            // the current key, and the stale copy of both is dropped because both already has a
            // current session. The active key follows to current, so FindActive(current) gives
            // t-old and Find(current, "both") gives t-new.
            var back = SecureSessionStore.DeserializeVault(SecureSessionStore.SerializeVault(vault));
            Assert.AreEqual(2, back.Accounts.Count);
            Assert.AreEqual("t-old", SecureSessionStore.FindActive(back, current).SessionToken);
            Assert.AreEqual("t-new", SecureSessionStore.Find(back, current, "both").SessionToken);
        }
    }
}
