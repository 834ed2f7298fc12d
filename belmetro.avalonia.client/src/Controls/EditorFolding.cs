using System;
using System.Collections.Generic;
using System.Linq;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;

namespace belmetro.avalonia.client.Controls;

/// <summary>How a language's text folds.</summary>
public enum FoldingKind
{
    None,
    /// <summary>From a { to its } on a later line; braces in strings and comments do not count.</summary>
    Braces,
    /// <summary>A line and the more indented lines after it, as in Python or YAML.</summary>
    Indent,
    /// <summary>An element spread over several lines.</summary>
    Xml
}

/// <summary>The folds of a document in its language, in the order of their starts, as the folding manager takes them.</summary>
public static class EditorFolding
{
    public static IEnumerable<NewFolding> For(EditorLanguage language, TextDocument document) => language.Folding switch
    {
        FoldingKind.Braces => Braces(document.Text),
        FoldingKind.Indent => Indent(document),
        FoldingKind.Xml => new XmlFoldingStrategy().CreateNewFoldings(document, out _),
        _ => []
    };

    static IEnumerable<NewFolding> Braces(string text)
    {
        var folds = new List<NewFolding>();
        var open = new Stack<int>();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                i = LineEnd(text, i);
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                i = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is var end and >= 0 ? end + 1 : text.Length;
            else if (c == '"')
            {
                // A string ends at its quote or, unterminated, at the end of the line.
                for (i++; i < text.Length && text[i] != '"' && text[i] != '\n'; i++)
                    if (text[i] == '\\') i++;
            }
            else if (c == '{')
                open.Push(i);
            else if (c == '}' && open.Count > 0)
            {
                int start = open.Pop();
                // Only a block over more than one line folds.
                if (text.IndexOf('\n', start, i - start) >= 0)
                    folds.Add(new NewFolding(start, i + 1));
            }
        }
        return folds.OrderBy(fold => fold.StartOffset);
    }

    static int LineEnd(string text, int from) => text.IndexOf('\n', from) is var end and >= 0 ? end : text.Length;

    static IEnumerable<NewFolding> Indent(TextDocument document)
    {
        var folds = new List<NewFolding>();
        // The lines still open: each folds once a line no deeper than it comes.
        var open = new Stack<(int Indent, int End)>();
        int lastEnd = 0;
        foreach (var line in document.Lines)
        {
            int indent = 0;
            int at = line.Offset;
            for (; at < line.EndOffset && document.GetCharAt(at) is ' ' or '\t'; at++)
                indent += document.GetCharAt(at) == '\t' ? 4 - indent % 4 : 1;
            // Blank lines neither open nor close a fold.
            if (at == line.EndOffset)
                continue;
            while (open.Count > 0 && open.Peek().Indent >= indent)
                Close(open.Pop().End);
            open.Push((indent, line.EndOffset));
            lastEnd = line.EndOffset;
        }
        while (open.Count > 0)
            Close(open.Pop().End);
        return folds.OrderBy(fold => fold.StartOffset);

        // The fold runs from the end of its first line to the end of its last non-blank one.
        void Close(int start)
        {
            if (lastEnd > start)
                folds.Add(new NewFolding(start, lastEnd));
        }
    }
}
