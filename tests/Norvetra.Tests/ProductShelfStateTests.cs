/*
 * Checks ProductShelfState's status classification: sold out and "0" count as on shelf, while
 * off-shelf words and negative codes count as off shelf. For each sample, exactly one of the two
 * tests holds.
 */
namespace Norvetra.Tests;

public class ProductShelfStateTests
{
    [Fact]
    public void SoldOutIsOnShelfNegativeCodesAreOffAndTheTwoFiltersNeverMatchTogether()
    {
        foreach (var status in new[] { "在售", "售罄", "0" })
        {
            Assert.True(ProductShelfState.IsOnShelf(status), status);
            Assert.False(ProductShelfState.IsOffShelf(status), status);
        }
        foreach (var status in new[] { "已下架", "删除", "-5" })
        {
            Assert.True(ProductShelfState.IsOffShelf(status), status);
            Assert.False(ProductShelfState.IsOnShelf(status), status);
        }
        Assert.True(ProductShelfState.MatchesFilter("售罄", true, false));
        Assert.True(ProductShelfState.MatchesFilter("已下架", false, true));
        Assert.False(ProductShelfState.MatchesFilter("已下架", true, false));
        // With both filter flags set, an on-shelf status still does not match.
        Assert.False(ProductShelfState.MatchesFilter("在售", true, true));
    }
}
