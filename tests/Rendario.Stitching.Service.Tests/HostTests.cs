/*
 * Starts a hosted service and checks that Ping answers both before and after an
 * AbortCurrentOperation that is refused with a fault while idle, and that Quit ends the host
 * within ten seconds.
 */
using System;
using System.ServiceModel;
using Xunit;

namespace Rendario.Stitching.Service.Tests;

[Collection("service")]
public class HostTests
{
    [Fact]
    public void PingAnswersWhileIdleAndQuitEndsTheHost()
    {
        using var service = new HostedService();

        Assert.True(service.Client.Ping());
        var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => service.Client.AbortCurrentOperation());
        Assert.Equal("Cannot abort at this time.", fault.Detail.Message);
        Assert.True(service.Client.Ping());

        service.Client.Quit();
        Assert.True(service.Ended(TimeSpan.FromSeconds(10)));
    }
}
