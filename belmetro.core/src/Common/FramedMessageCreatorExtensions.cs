namespace belmetro.core.Common;

/// <summary>
/// Conveniences over <see cref="IFramedMessageCreator"/>.
/// </summary>
public static class FramedMessageCreatorExtensions
{
    /// <summary>
    /// The first frame an instance yields. A message always has at least one, so the call never gets nothing.
    /// </summary>
    /// <exception cref="InvalidOperationException">The creator had no frame left even though it was new.</exception>
    public static CreatedMessage GetFirstFramedMessage(this IFramedMessageCreator creator, int socketBufferSize = int.MaxValue) =>
        creator.GetNextFramedMessage(socketBufferSize) ??
        throw new InvalidOperationException("A new message creator produced no frame.");
}
