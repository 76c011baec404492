/*
 * Checks that Strings.T turns a key into its English text with parameters filled in, and returns
 * an unknown key unchanged.
 */
using Gardezo.UnifyShared;

namespace UnifyShared.Tests;

public class StringsTests
{
    [Fact]
    public void KeysComeOutAsTheirEnglishTextWithTheirParameters()
    {
        Assert.Equal("Last calibrated 2 days ago", Strings.T("LastCalibratedXAgo", "2 days"));
        Assert.Equal("NoSuchKey", Strings.T("NoSuchKey"));
    }
}
