/*
 * Checks the licence gate when no licence server answers: the status reads as an expired trial, a
 * trial renewal is refused with a recorded error, and the licence message reaches both the caller
 * and the admin system warnings.
 */
using Nop.Core.Events;
using Nop.Web.Areas.Admin.Models.Common;
using Xunit;

namespace MelveVo.Plugin.Marketplace.BestBuy.Tests;

public class LicenseTests
{
    [Fact]
    public async Task No_licence_server_blocks_with_a_message_and_refuses_the_trial()
    {
        using var store = new TestStore();
        var licence = store.Get<TestDataPlugin>();

        Assert.Equal(LicenseStatus.TrialExpired, await licence.GetLicenseStatusAsync());
        Assert.Contains("did not answer", await licence.GetMessageAboutLicenceAsync());
        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.True(licence.HasErrors());
        Assert.Contains(licence.GetErrors(), error => error.Contains("licence server"));
    }

    [Fact]
    public async Task System_warnings_show_the_licence_message()
    {
        using var store = new TestStore();
        // Publishing fills SystemWarnings on this event, so a single entry afterwards means
        // exactly one warning was added, and it must mention the licence.
        var warnings = new SystemWarningCreatedEvent();

        await store.Get<IEventPublisher>().PublishAsync(warnings);

        var warning = Assert.Single(warnings.SystemWarnings);
        Assert.Contains("licence", warning.Text);
    }
}
