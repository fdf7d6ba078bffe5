namespace TheIsleOverlay.App;

/// <summary>What the large map's input loop should do next; see LargeMapInputPolicy.Decide.</summary>
internal enum LargeMapInputAction
{
    None,
    Interactive,
    RetryActivation,
    Close,
}
