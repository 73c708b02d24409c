/*
 * Checks how CMM converts torque between unit codes and how it maps codes to unit, format and mode
 * names, with fallbacks for unknown codes.
 */
using dalveLix;
using Xunit;

namespace TReader.Tests
{
    /// <summary>Job 10: unit conversion and the unit, format and mode names.</summary>
    public class UnitTests
    {
        // N.m and ft.lb values carry two decimals, in.lb and kg.cm one.
        [Theory]
        [InlineData(0, 1, 89)]
        [InlineData(0, 2, 74)]
        [InlineData(0, 3, 102)]
        [InlineData(1, 0, 113)]
        [InlineData(1, 2, 83)]
        [InlineData(1, 3, 115)]
        [InlineData(2, 0, 136)]
        [InlineData(2, 1, 120)]
        [InlineData(2, 3, 138)]
        [InlineData(3, 0, 98)]
        [InlineData(3, 1, 87)]
        [InlineData(3, 2, 72)]
        public void TorqConvertRoundsHalfUpOnTheExtraDigit(int from, int to, int expected)
        {
            // Inputs are fixed point, so 100 in N.m is 1.00; that is 8.8507 in.lb, which is 8.9 at
            // one decimal, giving 89.
            Assert.Equal(expected, CMM.torqConvert(100, from, to));
        }

        [Fact]
        public void TorqConvertKeepsTheSameUnitAndRoundsBelowHalfDown()
        {
            // With equal units the value is returned unchanged, whatever its decimals.
            Assert.Equal(1234, CMM.torqConvert(1234, 2, 2));
            Assert.Equal(1, CMM.torqConvert(2, 0, 2)); // 1.475 -> 1
        }

        [Fact]
        public void TorqConvertFShiftsTheDecimalsByTheChangeOfMagnitude()
        {
            // The decimals follow the value's size: 88.5075 has one more digit before the point
            // than 10, so it keeps 1 decimal instead of 2.
            Assert.Equal(88.5f, CMM.torqConvertF(10f, 0, 1, 2));    // 88.5075, one decimal less
            Assert.Equal(1.13f, CMM.torqConvertF(10f, 1, 0, 2));    // 1.129848, one decimal more
            Assert.Equal(10f, CMM.torqConvertF(1f, 0, 3, 0));       // never below zero decimals
            // Code 4 converts here as kg.m, though getUnitStr has no name for it.
            Assert.Equal(0.123f, CMM.torqConvertF(12.3f, 3, 4, 1)); // kg.cm to kg.m
            Assert.Equal(1.23456f, CMM.torqConvertF(1.23456f, 2, 2, 1));
        }

        [Fact]
        public void NamesFallBackForUnknownCodes()
        {
            Assert.Equal("kg.cm", CMM.getUnitStr(3));
            Assert.Equal("Unknow unit", CMM.getUnitStr(4));
            Assert.Equal("Unknow unit", CMM.getUnitStr(9));
            Assert.Equal("0.000", CMM.getFixFormat(3));
            // Codes without a format of their own, such as 6, fall back to two decimals.
            Assert.Equal("0.00", CMM.getFixFormat(6));
            Assert.Equal("1st Peak", CMM.getMode(2));
            Assert.Equal("unKnown", CMM.getMode(6));
        }

        [Fact]
        public void GetStrUnitMatchesAPrefixIgnoringCase()
        {
            // "IN" matches in.lb, so the match ignores case and needs only the start of the name.
            Assert.Equal(1, CMM.getStrUnit("IN"));
            Assert.Equal(3, CMM.getStrUnit("kg.cm"));
            Assert.Equal(0, CMM.getStrUnit(""));
            // "lbf" gives -1 because no unit name starts with it.
            Assert.Equal(-1, CMM.getStrUnit("lbf"));
        }
    }
}
