/*
 * Exception for failed platform client calls that records whether the call was rejected as
 * unauthorized, plus an optional status code and error code.
 */
namespace TheIsleOverlay.App;

public sealed class PlatformClientException : InvalidOperationException
{
    public bool Unauthorized { get; }
    public int? StatusCode { get; }
    public string? Code { get; }
    public PlatformClientException(string message, bool unauthorized = false, int? statusCode = null, string? code = null) : base(message) { Unauthorized = unauthorized; StatusCode = statusCode; Code = code; }
}
