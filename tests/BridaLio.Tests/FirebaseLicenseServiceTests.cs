/*
 * Checks licence status, code redemption and device registration for a new account without a
 * licence. It also checks that a code of the wrong form is rejected before any request is sent.
 */
using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class FirebaseLicenseServiceTests : IDisposable
{
    private readonly OnlineServices online = new();

    public void Dispose() => online.Dispose();

    [Fact]
    public async Task NewAccountStaysBehindTheGateWhenRedeeming()
    {
        var licensing = new FirebaseLicenseService(await online.NewAccountAsync("Ana"));

        var status = await licensing.GetStatusAsync();
        // The padded, lower-case code still passes the format check and reaches the server, which
        // knows no such code, so the error is CODE_NOT_FOUND.
        var redeem = await Assert.ThrowsAsync<FirebaseAuthException>(() => licensing.RedeemAsync(" dalnelio-ab12-cd34 "));
        var device = await Assert.ThrowsAsync<FirebaseAuthException>(() => licensing.RegisterCurrentDeviceAsync());

        Assert.False(status.Active);
        Assert.Equal("none", status.Plan);
        Assert.Equal("CODE_NOT_FOUND", redeem.Code);
        Assert.Equal("NOT_FOUND", device.Code);
    }

    [Fact]
    public async Task MalformedCodeFailsBeforeAnyRequest()
    {
        var licensing = new FirebaseLicenseService(await online.NewAccountAsync("Leo"));
        var requests = online.Server.RequestCount;

        // The slash and ".." make the code fail the format check locally, with INVALID_CODE and no
        // request counted.
        var error = await Assert.ThrowsAsync<FirebaseAuthException>(() => licensing.RedeemAsync("DALNELIO-AB12/../x"));

        Assert.Equal("INVALID_CODE", error.Code);
        Assert.Equal(requests, online.Server.RequestCount);
    }
}
