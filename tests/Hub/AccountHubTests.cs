/*
 * Runs account flows against the shared hub fixture: register, login, profile, password change,
 * password reset, account deletion and avatar. The tests in the "hub" collection share one
 * HubFixture, so every test makes a fresh email and nickname through it rather than reusing
 * accounts. HubFixture.Password serves as the password for every account, including the admin
 * account.
 */
using System.Linq;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using Xunit;

namespace GarsaZo.Tests.Hub
{
    [Collection("hub")]
    public class AccountHubTests
    {
        /// <summary>
        /// Fixed bytes that are uploaded as the avatar and must come back unchanged.
        /// </summary>
        private static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 1, 2, 3, 4, 5, 6 };
        private readonly HubFixture _hub;

        public AccountHubTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void RegisterLoginAndBadLogin()
        {
            string email = _hub.NewEmail();
            // Whatever NewNickname builds from "Giulia}" must come back unchanged in the
            // registration result.
            string nick = _hub.NewNickname("Giulia}");
            AuthResult reg = AuthClient.Register(_hub.Hub, email, HubFixture.Password, nick);
            Assert.True(reg.Ok, reg.Error);
            Assert.False(reg.IsAdmin);
            Assert.Equal(nick, reg.Nickname);

            AuthResult login = AuthClient.Login(_hub.Hub, email, HubFixture.Password);
            Assert.True(login.Ok, login.Error);
            // Each login issues a fresh token, different from the one issued at registration.
            Assert.NotEqual(reg.Token, login.Token);
            // The session kept in the config reads back whole, also after it is written again.
            AuthClient.SaveSession(LauncherPaths.ConfigFile, reg);
            // The second save replaces the first, so the token read back below is the login token
            // and not the registration token.
            AuthClient.SaveSession(LauncherPaths.ConfigFile, login);
            AccountSession saved = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            Assert.Equal(nick, saved.Nickname);
            Assert.Equal(login.Token, saved.Token);

            AuthResult bad = AuthClient.Login(_hub.Hub, email, "Sbagliata99");
            Assert.False(bad.Ok);
            // The message is the same one the hub gives for an unknown email.
            Assert.Equal("Email o password non corretti.", bad.Error);

            Assert.NotNull(_hub.AdminToken);
            // Only the fixture's admin account comes back with IsAdmin set.
            Assert.True(AuthClient.Login(_hub.Hub, HubFixture.AdminEmail, HubFixture.Password).IsAdmin);
        }

        [Fact]
        public void ProfileShowsTheAccountAndWhatItDid()
        {
            string token = _hub.NewUserToken("Profilo");
            Assert.True(RequestsClient.Create(_hub.Hub, token, "Profilo gioco " + token.Substring(0, 8), "").Ok);

            MeProfileResult me = MeClient.GetProfile(_hub.Hub, token);
            Assert.True(me.Ok, me.Error);
            Assert.StartsWith("Profilo", me.Nickname);
            Assert.False(me.IsAdmin);
            Assert.Equal(1, me.Stats.RichiesteMie);
            // With one request created, the profile shows three points.
            Assert.Equal(3, me.Stats.Punti);
            Assert.True(me.Richieste.Single().Mine);

            // A request voted for is listed too, marked as voted.
            string other = _hub.NewUserToken("Altro");
            int voted = RequestsClient.Create(_hub.Hub, other, "Votato gioco " + other.Substring(0, 8), "").Id;
            Assert.True(RequestsClient.ToggleVote(_hub.Hub, token, voted).Voted);
            me = MeClient.GetProfile(_hub.Hub, token);
            MeProfileRequest seen = me.Richieste.Single(q => q.Id == voted);
            Assert.True(seen.Voted);
            Assert.False(seen.Mine);
            // Voting on another user's request shows it in the list but does not add to the user's
            // own request count.
            Assert.Equal(1, me.Stats.RichiesteMie);

            // An unknown token gets 401, so the profile call tells a bad session apart from other
            // errors.
            Assert.Equal(401, MeClient.GetProfile(_hub.Hub, "sconosciuto").Status);
        }

        [Fact]
        public void ChangePasswordNeedsTheCurrentOneWithoutLoggingOut()
        {
            string email = _hub.NewEmail();
            string token = _hub.Register(email, _hub.NewNickname("Cambio"));

            MeMutateResult wrong = MeClient.ChangePassword(_hub.Hub, token, "NonLaMia1", "Nuova12345");
            Assert.False(wrong.Ok);
            // A wrong current password gets 403, not 401, so the error does not read as an expired
            // session.
            Assert.Equal(403, wrong.Status);

            Assert.True(MeClient.ChangePassword(_hub.Hub, token, HubFixture.Password, "Nuova12345").Ok);
            // The old password stops working at once.
            Assert.False(AuthClient.Login(_hub.Hub, email, HubFixture.Password).Ok);
            Assert.True(AuthClient.Login(_hub.Hub, email, "Nuova12345").Ok);
        }

        [Fact]
        public void ForgottenPasswordRequestIsAccepted()
        {
            // Asking to reset the admin's password is accepted; the test checks nothing beyond Ok.
            Assert.True(AuthClient.ForgotPassword(_hub.Hub, HubFixture.AdminEmail).Ok);
        }

        [Fact]
        public void DeleteAccountNeedsThePasswordAndEndsTheSession()
        {
            string email = _hub.NewEmail();
            string token = _hub.Register(email, _hub.NewNickname("Addio"));
            int request = RequestsClient.Create(_hub.Hub, token, "Addio gioco " + token.Substring(0, 8), "").Id;
            int report = ReportsClient.Submit(_hub.Hub, token, "aniimo", "Aniimo", "Il menu opzioni è in inglese.", "error",
                "1.2.0", "IT", "installata", "io", null, null).Id;

            MeMutateResult wrong = MeClient.DeleteAccount(_hub.Hub, token, "NonLaMia1");
            Assert.False(wrong.Ok);
            // A wrong password refuses the deletion with 403 and leaves the account in place.
            Assert.Equal(403, wrong.Status);

            Assert.True(MeClient.DeleteAccount(_hub.Hub, token, HubFixture.Password).Ok);
            // After deletion the same token gets 401 and the email can no longer log in.
            Assert.Equal(401, MeClient.GetProfile(_hub.Hub, token).Status);
            Assert.False(AuthClient.Login(_hub.Hub, email, HubFixture.Password).Ok);
            // The requests go; the report stays in the admin queue with no name.
            Assert.DoesNotContain(RequestsClient.List(_hub.Hub, null).Items, q => q.Id == request);
            // The admin sees the report with an empty nickname, not a missing one.
            Assert.Equal("", ReportsClient.ListAdmin(_hub.Hub, _hub.AdminToken).Items.Single(i => i.Id == report).Nickname);
        }

        [Fact]
        public void AvatarUpAndDown()
        {
            string email = _hub.NewEmail();
            string token = _hub.Register(email, _hub.NewNickname("Volto"));
            // The avatar address uses the numeric user id, which only the admin user list gives.
            int id = AdminUsersClient.List(_hub.Hub, _hub.AdminToken).Users.Single(u => u.Email == email).Id;
            string url = LauncherHttpClient.CombineUrl(_hub.Hub, ApiPaths.UserAvatar(id));

            Assert.True(MeClient.UploadAvatar(_hub.Hub, token, Png, "io.png").Ok);
            Assert.Equal(Png, LauncherHttpClient.GetBytes(url, null, 40));

            Assert.True(MeClient.DeleteAvatar(_hub.Hub, token).Ok);
            // Once the avatar is deleted, the same address gives null instead of bytes.
            Assert.Null(LauncherHttpClient.GetBytes(url, null, 40));
        }
    }
}
