/*
 * Checks that ActivationKey.Initialize refuses an empty key and five malformed keys, each with its
 * Czech message.
 */
using System;
using Xunit;

namespace Mimerex.Tests
{
    public class ActivationKeyTests
    {
        [Theory]
        [InlineData("", "Produkt není aktivován.")]
        [InlineData("Company", "Aktivační klíč je chybný.")]
        [InlineData("Firma/ABCDE", "Aktivační klíč je chybný.")]
        [InlineData("Company/ABCD", "Aktivační klíč je chybný.")]
        [InlineData("Company/ABCDW", "Aktivační klíč je chybný.")]
        [InlineData("Company/ABCDE", "Aktivační klíč je chybný.")]
        public void RefusesKeyThatIsNotValid(string key, string message)
        {
            // Assert.Throws needs the exact type Exception; a derived type fails the test.
            Exception ex = Assert.Throws<Exception>(() => new ActivationKey().Initialize(key));
            Assert.Equal(message, ex.Message);
        }
    }
}
