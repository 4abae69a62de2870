/*
 * Checks that Util.CompareVersionStrings compares dotted parts as numbers, so 10 beats 9, that
 * missing trailing parts count as zero, so "2.0" equals "2", and that empty text sorts first; only
 * the sign of the result is asserted.
 */
using System;
using QuadeVan.Data;
using Xunit;

namespace QuadeVan.Tests.Library
{
    public class VersionTests
    {
        [Theory]
        [InlineData("1.2.3", "1.2.10", -1)]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("2.0", "2", 0)]
        [InlineData("2.0.0.1", "2", 1)]
        [InlineData("3.1.0.0", "3.1.0.0", 0)]
        [InlineData("", "1.0", -1)]
        public void CompareVersionStringsComparesPartsAsNumbers(string a, string b, int expected)
        {
            Assert.Equal(expected, Math.Sign(Util.CompareVersionStrings(a, b)));
        }
    }
}
