/*
 * Checks how ReaderType.IdentifyReader maps reader names to model shortnames.
 */
using SelviTor.Types;
using Xunit;

namespace SelviTor.Tests
{
    public class ReaderTypeTests
    {
        /// <summary>
        /// Each row gives a reader name and the expected shortname; a name that no model matches,
        /// such as Gemalto, yields unknown.
        /// </summary>
        [Theory]
        [InlineData("ACS ACR122U PICC Interface 00 00", "acr122")]
        [InlineData("ACR1581 PICC", "acr1581")]
        [InlineData("ACR1581 ICC", "ICC")]
        [InlineData("springcard-ccid-0", "springcard-ccid-0")]
        [InlineData("ACR122 SAM", "sam")]
        [InlineData("ACR122 PC/SC", "SC")]
        [InlineData("Gemalto", "unknown")]
        public void IdentifyReaderTakesTheFirstMatchingModel(string readerName, string shortname)
        {
            Assert.Equal(shortname, ReaderType.IdentifyReader(readerName).Shortname);
        }
    }
}
