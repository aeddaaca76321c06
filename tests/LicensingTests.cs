/*
 * Checks how BaseLicenseInfo.GetPeriodString words a licence period for each combination of set
 * and open bounds.
 */
using Simplex.Licensing;

public class LicensingTests
{
    [Fact]
    public void PeriodString_ShowsTheBoundsThatAreSet()
    {
        var begin = new DateTime(2024, 1, 15);
        var end = new DateTime(2025, 1, 14);
        // Both bounds give a begin part and an end part, each a short date followed by a space.
        Assert.Equal($"c {begin.ToShortDateString()} по {end.ToShortDateString()} ",
            new BaseLicenseInfo { BeginDate = begin, EndDate = end }.GetPeriodString());
        // An end of DateTime.MaxValue counts as open and leaves only the begin part. A begin left
        // at its default gives only the end part, and two open bounds give the fixed unlimited
        // text.
        Assert.Equal($"c {begin.ToShortDateString()} ",
            new BaseLicenseInfo { BeginDate = begin, EndDate = DateTime.MaxValue }.GetPeriodString());
        Assert.Equal($"по {end.ToShortDateString()} ",
            new BaseLicenseInfo { EndDate = end }.GetPeriodString());
        Assert.Equal("бессрочная",
            new BaseLicenseInfo { BeginDate = DateTime.MinValue, EndDate = DateTime.MaxValue }.GetPeriodString());
    }
}
