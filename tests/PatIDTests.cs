/*
 * Checks GetBasePatID and IsDuplicatePatID on padded, blank, null and malformed IDs.
 */
using PACS.Connector;
using Xunit;

namespace Tests;

public class PatIDTests
{
    const string Guid = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Only a nonempty base followed by an underscore and the full 32-character Guid is stripped;
    /// blank and null give null.
    /// </summary>
    [Theory]
    [InlineData(" 4711_" + Guid + " ", "4711", true)]
    [InlineData(" 4711 ", "4711", false)]
    [InlineData("4711_", "4711_", false)]
    [InlineData("_" + Guid, "_" + Guid, false)]
    [InlineData("4711_abc", "4711_abc", false)]
    [InlineData("  ", null, false)]
    [InlineData(null, null, false)]
    public void BasePatIDStripsOnlyAGuidSuffix(string patID, string basePatID, bool duplicate)
    {
        Assert.Equal(basePatID, PacsConnector.GetBasePatID(patID));
        Assert.Equal(duplicate, PacsConnector.IsDuplicatePatID(patID));
    }
}
