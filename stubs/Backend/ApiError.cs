// Part of the stand-in for the project's API server (see Program.cs).
namespace TheIsleOverlay.StubBackend;

/// <summary>
/// The error envelope both clients read: a top-level message plus error{message, code}. Every error
/// carries a JSON body, since BackendClient throws on a body that is not JSON.
/// </summary>
internal static class ApiError
{
    internal static IResult Result(int status, string code, string message) =>
        Results.Json(Body(code, message), statusCode: status);

    internal static IResult AuthRequired() =>
        Result(StatusCodes.Status401Unauthorized, "AUTH_REQUIRED", "Sign in with Steam to continue.");

    /// <summary>For statuses the framework sets without a body (unknown route, bad JSON, a crash).</summary>
    internal static Task Write(HttpContext context, string code, string message) =>
        context.Response.WriteAsJsonAsync(Body(code, message));

    private static object Body(string code, string message) => new { message, error = new { message, code } };
}
