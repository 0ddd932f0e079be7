using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class DalnelioSocialServiceTests : IDisposable
{
    private readonly OnlineServices online = new();

    public void Dispose() => online.Dispose();

    /// <summary>
    /// The display name is padded with spaces and the bio is 200 characters long; the lookups later
    /// see "Ana" and a bio of 180. So saving trims the name and cuts the bio to 180 characters.
    /// </summary>
    private static PublicDalnelioProfile Profile(FirebaseAuthService owner, string handle, bool discoverable) =>
        new(owner.Session!.UserId, handle, " " + owner.Session.DisplayName + " ", new string('b', 200), "", "CPU", "GPU", "16.0 GB", "gaming", discoverable);

    [Fact]
    public async Task SavedProfileIsFoundByHandleAndPublicIdUnlessHidden()
    {
        var ana = await online.NewAccountAsync("Ana");
        var hidden = await online.NewAccountAsync("Hid");
        await new DalnelioSocialService(ana).SaveProfileAsync(Profile(ana, "Neo-Tuner_1!", discoverable: true));
        await new DalnelioSocialService(hidden).SaveProfileAsync(Profile(hidden, "quiet_rig", discoverable: false));
        var search = new DalnelioSocialService(await online.NewAccountAsync("Leo"));

        // The handle was saved as "Neo-Tuner_1!" and is found as "neotuner_1". So the saved handle
        // is lowercased with the hyphen and "!" dropped, and the search text is trimmed and
        // lowercased.
        var byHandle = await search.FindByHandleAsync(" NEOTUNER_1 ");
        var byId = await search.FindByHandleAsync(DalnelioSocialService.PublicIdFor(ana.Session!.UserId).ToLowerInvariant());

        Assert.NotNull(byHandle);
        Assert.Equal("neotuner_1", byHandle.Handle);
        Assert.Equal("Ana", byHandle.DisplayName);
        Assert.Equal(180, byHandle.Bio.Length);
        Assert.Equal(ana.Session.UserId, byId?.Uid);
        // This profile exists but was saved with discoverable set to false, so a search by its
        // handle returns null.
        Assert.Null(await search.FindByHandleAsync("quiet_rig"));
        Assert.Null(await search.FindByHandleAsync("nobody"));
    }

    [Fact]
    public async Task FriendRequestArrivesAndIsAccepted()
    {
        var ana = await online.NewAccountAsync("Ana");
        var leo = await online.NewAccountAsync("Leo");
        await new DalnelioSocialService(ana).SaveProfileAsync(Profile(ana, "ana_pc", discoverable: true));
        var leoSocial = new DalnelioSocialService(leo);
        var anaSocial = new DalnelioSocialService(ana);

        await leoSocial.SendFriendRequestAsync((await leoSocial.FindByHandleAsync("ana_pc"))!);
        var incoming = await anaSocial.ReadIncomingAsync();
        await anaSocial.AcceptAsync(incoming.Single());

        var request = Assert.Single(incoming);
        // The request ID joins the sender's UID and the recipient's UID with an underscore, so one
        // pair of users has one request document.
        Assert.Equal($"{leo.Session!.UserId}_{ana.Session!.UserId}", request.Id);
        Assert.Equal("Leo", request.SenderName);
        Assert.Equal("pending", request.Status);
        Assert.Empty(await anaSocial.ReadIncomingAsync());
        // After acceptance, neither side has a pending incoming request.
        Assert.Empty(await leoSocial.ReadIncomingAsync());

        // Sending again leaves the accepted request as it is.
        await leoSocial.SendFriendRequestAsync((await leoSocial.FindByHandleAsync("ana_pc"))!);
        Assert.Empty(await anaSocial.ReadIncomingAsync());
    }

    [Fact]
    public async Task FiftyAcceptedRequestsDoNotHideANewOne()
    {
        var ana = await online.NewAccountAsync("Ana");
        var anaSocial = new DalnelioSocialService(ana);
        await anaSocial.SaveProfileAsync(Profile(ana, "ana_pc", discoverable: true));
        var senders = new List<FirebaseAuthService>();
        // Fifty-one separate accounts, so fifty requests can be accepted before the last one
        // arrives.
        for (int index = 0; index < 51; index++) senders.Add(await online.NewAccountAsync("Sender"));
        // Requests are listed in ID order, which begins with the sender's UID: the newest request
        // comes from the sender whose UID sorts last, after the fifty that were accepted.
        senders.Sort((left, right) => string.CompareOrdinal(left.Session!.UserId, right.Session!.UserId));
        foreach (var sender in senders)
        {
            var social = new DalnelioSocialService(sender);
            await social.SendFriendRequestAsync((await social.FindByHandleAsync("ana_pc"))!);
            // Accepting each request except the last leaves at most one pending at a time; Single
            // fails if an accepted one is still listed.
            if (sender != senders[^1]) await anaSocial.AcceptAsync((await anaSocial.ReadIncomingAsync()).Single());
        }

        // Fifty accepted requests sort ahead of the pending one, yet exactly that one is returned,
        // so accepted requests are skipped without cutting off the last.
        var request = Assert.Single(await anaSocial.ReadIncomingAsync());
        Assert.Equal($"{senders[^1].Session!.UserId}_{ana.Session!.UserId}", request.Id);
    }
}
