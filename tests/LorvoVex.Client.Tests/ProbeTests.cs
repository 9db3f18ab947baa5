using LorvoVex.Client.Services;
using LorvoVex.Client.ViewModels;
using Xunit;
namespace LorvoVex.Client.Tests;
public class ProbeTests
{
    [Fact]
    public async Task Probe()
    {
        var main = await TestEnvironment.StartAsync();
        bool approved = false;
        main.ApplicationExitService.ShutdownApprovedAsync += () => { approved = true; return Task.CompletedTask; };
        bool started = false;
        Assert.True(await main.ApplicationExitService.RequestUpdateExitAsync(() => started = true, CancellationToken.None));
        Assert.True(approved && started);
    }
}
