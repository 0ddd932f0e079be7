using LanveZa.BridaLio.Services;
using Xunit;

namespace LanveZa.BridaLio.Tests;

public sealed class AssistantServiceTests : IDisposable
{
    private readonly OnlineServices online = new();

    public void Dispose() => online.Dispose();

    // Temperatures are NaN, as TelemetryService reports them without a sensor.
    private static TelemetrySnapshot Snapshot() =>
        new(37.6, double.NaN, 0, 12, double.NaN, 0, 48, 7.7, 16, 50, 100, Array.Empty<DriveSnapshot>(), 0, 0, 212, TimeSpan.FromHours(1), "Test CPU 8-Core", "Test GPU");

    [Fact]
    public async Task QuestionIsAnsweredThroughTheEndpoint()
    {
        var assistant = new AssistantService(await online.NewAccountAsync("Ana"));

        var answer = await assistant.AskAsync("Why is my ping high?", Snapshot(), spanish: false);

        Assert.True(assistant.IsConfigured);
        Assert.Contains("Why is my ping high?", answer);
        Assert.Contains("Test CPU 8-Core at 38% CPU", answer);
        Assert.Contains("212 processes", answer);
    }

    [Fact]
    public async Task BlankQuestionGivesNoAnswerAndNoRequest()
    {
        var assistant = new AssistantService(new FirebaseAuthService());
        // Counting requests before and after shows the blank question never reached the server.
        // The assistant here is also signed out.
        var requests = online.Server.RequestCount;

        Assert.Null(await assistant.AskAsync("   ", Snapshot(), spanish: true));
        Assert.Equal(requests, online.Server.RequestCount);
    }
}
