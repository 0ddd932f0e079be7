using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class FirebaseAuthServiceTests : IDisposable
{
    private OnlineServices online = new();

    public void Dispose() => online.Dispose();

    [Fact]
    public async Task RegisteredAccountSignsInWithItsName()
    {
        var first = new FirebaseAuthService();
        var changes = 0;
        first.SessionChanged += (_, _) => changes++;
        var created = await first.RegisterAsync(" ana@example.com ", "secret-1", " Ana ");

        var second = new FirebaseAuthService();
        var session = await second.SignInAsync("ana@example.com", "secret-1");

        // Only the first instance's registration is counted; the second instance signs in with its
        // own event, which has no handler.
        Assert.Equal(1, changes);
        Assert.True(first.IsSignedIn);
        Assert.Equal("Ana", created.DisplayName);
        Assert.Equal(created.UserId, session.UserId);
        Assert.Equal("Ana", session.DisplayName);
        Assert.Equal("ana@example.com", session.Email);
        // A session still valid is returned as the same object, so no refresh happened.
        Assert.Same(session, await second.GetValidSessionAsync());
    }

    [Fact]
    public async Task WrongPasswordExistingEmailAndSignedOutGiveServiceCodes()
    {
        var auth = new FirebaseAuthService();
        await auth.RegisterAsync("leo@example.com", "secret-1", "Leo");
        auth.SignOut();

        var wrong = await Assert.ThrowsAsync<FirebaseAuthException>(() => auth.SignInAsync("leo@example.com", "secret-2"));
        // Upper case in the email still gives EMAIL_EXISTS, so addresses are compared without
        // regard to case.
        var existing = await Assert.ThrowsAsync<FirebaseAuthException>(() => auth.RegisterAsync("LEO@example.com", "secret-1", "Leo"));
        var weak = await Assert.ThrowsAsync<FirebaseAuthException>(() => auth.RegisterAsync("mia@example.com", "123", "Mia"));
        // Being signed out makes GetValidSessionAsync fail with UNAUTHENTICATED instead of
        // returning null.
        var signedOut = await Assert.ThrowsAsync<FirebaseAuthException>(() => auth.GetValidSessionAsync());

        Assert.Equal("INVALID_LOGIN_CREDENTIALS", wrong.Code);
        Assert.Equal("EMAIL_EXISTS", existing.Code);
        Assert.Equal("WEAK_PASSWORD", weak.Code);
        Assert.Equal("UNAUTHENTICATED", signedOut.Code);
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task ExpiringTokenIsRenewedAndAccepted()
    {
        // The lifetime of 30 is short enough for the service to treat the new token as expiring,
        // so the next call renews it.
        online.Server.Accounts.IdTokenLifetime = 30;
        var auth = await online.NewAccountAsync("Eva");
        var before = auth.Session!;

        var renewed = await auth.GetValidSessionAsync();

        Assert.NotEqual(before.IdToken, renewed.IdToken);
        Assert.Equal(before.UserId, renewed.UserId);
        Assert.Same(renewed, auth.Session);
        await new FirebaseLicenseService(auth).GetStatusAsync();
    }

    [Fact]
    public async Task RefusedRefreshTokenEndsTheSession()
    {
        online.Server.Accounts.IdTokenLifetime = 30;
        var auth = await online.NewAccountAsync("Zoe");
        // A new stand-in knows no account, so it refuses the refresh token.
        online.Dispose();
        online = new OnlineServices();

        var error = await Assert.ThrowsAsync<FirebaseAuthException>(() => auth.GetValidSessionAsync());

        Assert.Equal("UNAUTHENTICATED", error.Code);
        // The refused refresh also clears the session, so IsSignedIn turns false.
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task WithoutConfigFileEveryServiceIsNotConfigured()
    {
        online.Dispose();
        online = new OnlineServices(configured: false);
        var auth = new FirebaseAuthService();
        var requests = online.Server.RequestCount;

        var signIn = await Assert.ThrowsAsync<FirebaseAuthException>(() => auth.SignInAsync("ana@example.com", "secret-1"));
        var licence = await Assert.ThrowsAsync<FirebaseAuthException>(() => new FirebaseLicenseService(auth).GetStatusAsync());

        Assert.False(auth.IsConfigured);
        Assert.Equal("NOT_CONFIGURED", signIn.Code);
        Assert.Equal("NOT_CONFIGURED", licence.Code);
        // The social service fails already in its constructor, with InvalidOperationException
        // instead of a FirebaseAuthException.
        Assert.Throws<InvalidOperationException>(() => new DalnelioSocialService(auth));
        // The unchanged count shows that no service sent anything while not configured.
        Assert.Equal(requests, online.Server.RequestCount);
    }
}
