using System;
using System.Collections.Generic;
using System.Linq;

namespace belmetro.core.Desktop;

/// <summary>One file from a clipboard file copy (name and byte length).</summary>
public sealed record ClipboardFile(string Name, long Size);

/// <summary>
/// A platform clipboard's full content in one go (text, HTML, image, files).
/// <para>Every member is optional; an all-null/empty value means “nothing representable captured”.
/// An empty text is still a value, because it is not null.</para>
/// </summary>
/// <param name="Text">Unicode text, or <c>null</c>.</param>
/// <param name="Html">The HTML fragment, or <c>null</c>.</param>
/// <param name="Png">PNG bytes for an image, or <c>null</c>.</param>
/// <param name="Files">The files of a file copy, or <c>null</c>/empty.</param>
public sealed record ClipboardContent(
    string? Text = null,
    string? Html = null,
    byte[]? Png = null,
    IReadOnlyList<ClipboardFile>? Files = null)
{
    /// <summary>True when nothing worth relaying is present.</summary>
    public bool IsEmpty => Text is null && Html is null && Png is null && (Files is null || Files.Count == 0);

    /// <summary>Deep content equality, ignoring reference identity of the image bytes and the file list.</summary>
    public bool Same(ClipboardContent? other) =>
        other is not null
        && Text == other.Text
        && Html == other.Html
        && (Png is null ? other.Png is null : other.Png is not null && Png.AsSpan().SequenceEqual(other.Png.AsSpan()))
        && ((Files?.Count ?? 0) == 0
            ? (other.Files?.Count ?? 0) == 0
            : other.Files is not null && Files!.SequenceEqual(other.Files));
}
