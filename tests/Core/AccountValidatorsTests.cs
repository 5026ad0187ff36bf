/*
 * Checks that registering with a weak password fails locally, with the error text exactly matching
 * what StrongPasswordMessage builds for that same password.
 */
using GarsaZo.Core.Http;
using Xunit;

namespace GarsaZo.Tests.Core
{
    public class AccountValidatorsTests
    {
        [Fact]
        public void RegisterWithWeakPasswordIsRefusedBeforeAnyRequest()
        {
            // The hub address is never reached: nothing listens there.
            AuthResult r = AuthClient.Register("http://127.0.0.1:9/", "mario@example.com", "soloparole", "Mario");
            // The hub has nothing to answer, so this failure can only come from the password check
            // that runs before any request.
            Assert.False(r.Ok);
            Assert.Equal(GarsaZo.Core.Accounts.AccountValidators.StrongPasswordMessage("soloparole"), r.Error);
        }
    }
}
