using System;
using GarsaZo.Core.Http;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.App
{
    [Collection("hub")]
    public class AdminUsersTests
    {
        private readonly HubFixture _hub;

        public AdminUsersTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void AdminListsAndDeletesAUser()
        {
            string email = _hub.NewEmail();
            string token = _hub.Register(email, "DaEliminare");
            AdminUserItem user = Array.Find(AdminUsersClient.List(_hub.Hub, _hub.AdminToken).Users, u => u.Email == email);
            Assert.NotNull(user);
            Assert.Equal("DaEliminare", user.Nickname);
            Assert.False(user.IsAdmin);

            Assert.True(AdminUsersClient.Delete(_hub.Hub, _hub.AdminToken, user.Id).Ok);
            Assert.DoesNotContain(AdminUsersClient.List(_hub.Hub, _hub.AdminToken).Users, u => u.Email == email);
            // The deleted account's token is unknown now: the 401 on which the section clears the session.
            Assert.Equal(401, AdminUsersClient.Delete(_hub.Hub, token, user.Id).Status);
        }
    }
}
