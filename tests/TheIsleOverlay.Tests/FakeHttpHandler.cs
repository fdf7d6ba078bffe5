/*
 * A test HTTP handler that answers from routes registered in advance. SendAsync first reads and
 * logs the request body in Requests, then builds a key from the method and absolute path and calls
 * the matching answer. A route that was never registered gets 404 with an empty JSON object. Each
 * On call returns the handler so calls can chain, and registering the same key again replaces the
 * earlier answer.
 */
using System.Net;
using System.Text;

namespace TheIsleOverlay.Tests;

/// <summary>Answers each request from a route table keyed by "METHOD path" and records the requests.</summary>
internal sealed class FakeHttpHandler : HttpMessageHandler
{
    private readonly Dictionary<string, Func<HttpRequestMessage, (HttpStatusCode Status, string Body)>> _routes = new();
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();

    public FakeHttpHandler On(string route, HttpStatusCode status, string body) => On(route, _ => (status, body));

    public FakeHttpHandler On(string route, Func<HttpRequestMessage, (HttpStatusCode, string)> answer)
    {
        _routes[route] = answer;
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        // AbsolutePath leaves out the query string, so "GET /base/files/setup.exe?x=1" still
        // matches the route "GET /base/files/setup.exe".
        var key = request.Method.Method + " " + request.RequestUri!.AbsolutePath;
        var (status, text) = _routes.TryGetValue(key, out var answer) ? answer(request) : (HttpStatusCode.NotFound, "{}");
        return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}
