/*
 * Checks that DomainRow turns an endpoint's expiry into a status label and a day count, and that
 * ErrorLogService writes a log into the logs directory under a file name made from its title. Each
 * test builds its inputs directly, without IIS configuration.
 */
using IisCertManager.Core.Localization;
using IisCertManager.Core.Models;
using IisCertManager.Core.Services;

namespace IisCertManager.Tests;

public class GuiModelTests
{
    [Theory]
    [InlineData(null, "No certificate", null)]
    [InlineData(60, "Valid", 60)]
    [InlineData(30, "Expiring soon", 30)]
    [InlineData(-2, "Expired", -2)]
    public void DomainRowShowsStatusAndDaysLeft(int? daysLeft, string status, int? expectedDays)
    {
        IisDomainEndpoint endpoint = new()
        {
            Key = "example.test",
            NotAfter = daysLeft is null ? null : DateTime.Now.AddDays(daysLeft.Value).AddHours(1)
        };

        DomainRow row = new(endpoint, new Localizer("en"));

        // The cases show 30 days left already counts as Expiring soon while 60 is Valid, and a
        // missing expiry gives a null day count.
        Assert.Equal((status, expectedDays), (row.Status, row.DaysLeft));
    }

    [Fact]
    public void ErrorLogIsWrittenUnderASafeFileName()
    {
        AppPaths paths = new(StandIn.TempFolder());

        // The slash in the title would act as a path separator in a file name; the expected name
        // below shows it replaced by an underscore, while the file body keeps the title unchanged.
        string logPath = new ErrorLogService(paths).Write("IIS scan failed/now", "message", "details");

        Assert.Equal(paths.LogsDirectory, Path.GetDirectoryName(logPath));
        Assert.EndsWith("-IIS scan failed_now.log", logPath);
        Assert.Contains("Title: IIS scan failed/now", File.ReadAllText(logPath));
    }
}
