/*
 * Pins down Assignment: TryParse accepts only the digit strings the cases mark valid, rejecting
 * other lengths, another leading digit, a non-digit character and null, and hands back the parsed
 * number; Matches needs equal IDs, and zero on either side never matches, not even zero against
 * zero.
 */
using GalteVik;
using Xunit;

public class AssignmentTests
{
    [Theory]
    [InlineData("76561199000000001", true)]
    [InlineData("7656119900000001", false)]
    [InlineData("86561199000000001", false)]
    [InlineData("7656119900000000x", false)]
    [InlineData("76561197960265728", false)]
    [InlineData(null, false)]
    public void TryParseTakesOnlySteam64Ids(string value, bool valid)
    {
        Assert.Equal(valid, Assignment.TryParse(value, out ulong id));
        if (valid) Assert.Equal(ulong.Parse(value), id);
    }

    [Theory]
    [InlineData(76561199000000001UL, 76561199000000001UL, true)]
    [InlineData(76561199000000001UL, 76561199000000002UL, false)]
    [InlineData(0UL, 0UL, false)]
    [InlineData(76561199000000001UL, 0UL, false)]
    [InlineData(0UL, 76561199000000001UL, false)]
    public void MatchesNeedsTheSameNonzeroId(ulong configured, ulong actual, bool matches)
    {
        Assert.Equal(matches, Assignment.Matches(configured, actual));
    }
}
