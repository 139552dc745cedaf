/*
 * FakeHandler answers every request with one fixed status and JSON body and records what was sent,
 * and the tests use it to exercise SocialApi. They check the route and query of each call, and the
 * method and JSON body of each change. They also check how list and page replies are read into
 * records, and that a refused reply raises the server's message.
 */
using System.Net;
using System.Text;
using CydeNor.Social;

namespace CydeNor.Tests;

/// <summary>Answers every request with one reply and keeps what it was asked.</summary>
internal sealed class FakeHandler(HttpStatusCode status, string json) : HttpMessageHandler
{
    /// <summary>
    /// Each entry holds the method, the path with its query string, and the body text, or null when
    /// the request had no content.
    /// </summary>
    public List<(HttpMethod Method, string Path, string? Body)> Requests { get; } = [];

    /// <summary>
    /// The loopback base address lets SocialApi send relative routes. The handler answers every
    /// call itself, so nothing has to listen there.
    /// </summary>
    public static HttpClient Client(FakeHandler handler) =>
        new(handler) { BaseAddress = new Uri("http://127.0.0.1/") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before replying, so a test can later compare the exact JSON a call
        // sent.
        Requests.Add((request.Method, request.RequestUri!.PathAndQuery, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
        // Each call gets a new response carrying the same status and JSON.
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

public class SocialApiTests
{
    [Fact]
    public async Task ListsReadPlayersFromTheirRoutes()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, """[{"accountId":"a1","displayName":"Ann","state":"favorite"}]""");
        var api = new SocialApi(FakeHandler.Client(handler));
        // The three list calls share one handler, so its three recorded paths name each list's
        // route in call order. ToString joins a player's name and state with a comma.
        var players = await api.RelationshipsAsync();
        await api.OnlineAsync();
        await api.ConversationsAsync();
        Assert.Equal(new SocialPlayer("a1", "Ann", "favorite"), Assert.Single(players));
        Assert.Equal("Ann, favorite", players[0].ToString());
        Assert.Equal(["/api/social/relationships", "/api/social/online", "/api/social/conversations"], handler.Requests.Select(r => r.Path));
        var notifications = new FakeHandler(HttpStatusCode.OK, """{"checkedMs":9,"newMessage":true,"favorites":[{"accountId":"a1","displayName":"Ann"}]}""");
        // The since argument is sent as a query value, and checkedMs is read as a long.
        var snapshot = await new SocialApi(FakeHandler.Client(notifications)).NotificationsAsync(5);
        Assert.Equal((9L, true, "a1"), (snapshot.CheckedMs, snapshot.NewMessage, snapshot.Favorites[0].AccountId));
        Assert.Equal("/api/social/notifications?since=5", notifications.Requests[0].Path);
    }

    [Fact]
    public async Task MessagesPageBackFromTheOldestShown()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, """{"messages":[{"id":"m2","senderId":"a1","sentMs":5,"body":"hi"}],"hasMore":true}""");
        var api = new SocialApi(FakeHandler.Client(handler));
        // The first page passes null and sends no query. Paging further back passes the oldest
        // message shown, whose id becomes the before value.
        var page = await api.MessagesAsync("a1", null);
        await api.MessagesAsync("a1", page.Messages[0]);
        Assert.True(page.HasMore);
        Assert.Equal(new DirectMessage("m2", "a1", 5, "hi"), page.Messages[0]);
        Assert.Equal(["/api/social/messages/a1", "/api/social/messages/a1?before=m2"], handler.Requests.Select(r => r.Path));
    }

    [Fact]
    public async Task ChangesSendTheirValues()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, "{}");
        var api = new SocialApi(FakeHandler.Client(handler));
        await api.ChangeAsync("a1", "block");
        await api.SendAsync("a1", "hello");
        await api.ClearAsync("a1", "m2");
        await api.ClearAsync("a1", null);
        // Relationship changes and sends POST a one-field JSON object. Clears use DELETE with no
        // body and add a message query only when an id is given.
        Assert.Equal((HttpMethod.Post, "/api/social/relationships/a1", """{"action":"block"}"""), handler.Requests[0]);
        Assert.Equal((HttpMethod.Post, "/api/social/messages/a1", """{"body":"hello"}"""), handler.Requests[1]);
        Assert.Equal((HttpMethod.Delete, "/api/social/messages/a1?message=m2", null), handler.Requests[2]);
        Assert.Equal((HttpMethod.Delete, "/api/social/messages/a1", null), handler.Requests[3]);
    }

    [Fact]
    public async Task RefusedRequestThrowsTheServersMessage()
    {
        // A 403 reply makes the call throw InvalidOperationException carrying the reply's message
        // text.
        var api = new SocialApi(FakeHandler.Client(new FakeHandler(HttpStatusCode.Forbidden, """{"message":"That player has blocked you."}""")));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.SendAsync("a1", "hello"));
        Assert.Equal("That player has blocked you.", error.Message);
    }
}
