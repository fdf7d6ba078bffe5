/*
 * Tests how program instances hand a sign-in URL to each other: the first broker on a pipe name
 * becomes primary and raises AuthorizationReceived, while a later broker or ForwardToPrimary sends
 * its URL to that primary.
 */
using TheIsleOverlay.App;
using Xunit;

namespace TheIsleOverlay.Tests;

public sealed class AuthBrokerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A GUID suffix gives each test its own pipe, so brokers from other tests cannot claim or
    /// answer it.
    /// </summary>
    private readonly string _pipeName = "auth-broker-test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task SecondBrokerForwardsItsAuthorizationToThePrimary()
    {
        using var primary = new AuthBroker(_pipeName);
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        primary.AuthorizationReceived += authorization => received.TrySetResult(authorization);
        Assert.True(primary.TryBecomePrimary(null));
        primary.Start();

        using var second = new AuthBroker(_pipeName);
        // False means a primary already holds the pipe, so this URL goes to it instead of being
        // handled here.
        Assert.False(second.TryBecomePrimary("juraarena://auth?code=abc&state=xyz"));

        Assert.Equal("juraarena://auth?code=abc&state=xyz", await received.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task StartupAuthorizationWaitsForTheFirstListener()
    {
        using var primary = new AuthBroker(_pipeName);
        // The startup URL is held until the first handler subscribes, which is why the expected
        // list puts it ahead of the later forward.
        Assert.True(primary.TryBecomePrimary("juraarena://auth?code=first"));
        primary.Start();
        // Not a juraarena URL: another local program writing to the pipe is not passed on.
        Assert.True(AuthBroker.ForwardToPrimary("https://example.invalid/", _pipeName));

        var received = new List<string>();
        primary.AuthorizationReceived += received.Add;
        Assert.True(AuthBroker.ForwardToPrimary("juraarena://auth?code=second", _pipeName));

        var deadline = DateTime.UtcNow + Wait;
        while (received.Count < 2 && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.Equal(new[] { "juraarena://auth?code=first", "juraarena://auth?code=second" }, received);
    }
}
