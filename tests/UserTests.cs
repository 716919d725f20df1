using Mimerex.Monitoring.Agent;
using Xunit;

namespace Mimerex.Tests
{
    public class UserTests
    {
        [Theory]
        [InlineData("jdoe")]
        [InlineData("NODOMAIN\\jdoe")]
        public void FriendlyNameToFQDNKeepsNameItCannotResolve(string name)
        {
            // Checks that User.FriendlyNameToFQDN returns a bare name, and one in an unknown
            // domain, unchanged.
            Assert.Equal(name, User.FriendlyNameToFQDN(name));
        }
    }
}
