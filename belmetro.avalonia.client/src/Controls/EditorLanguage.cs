using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A language the editor colours and folds a file as: its TextMate grammar (a language id of
/// TextMateSharp.Grammars), how it folds, and the file names and first lines it is known by.
/// </summary>
public sealed class EditorLanguage
{
    EditorLanguage(string name, string? grammar, FoldingKind folding, string names, string? firstLine = null)
    {
        Name = name;
        Grammar = grammar;
        Folding = folding;
        _names = names.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _firstLine = firstLine == null ? null : new Regex(firstLine, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    // Extensions with their dot (".cs"), or whole file names ("Makefile").
    readonly string[] _names;
    readonly Regex? _firstLine;

    public string Name { get; }
    public string? Grammar { get; }
    public FoldingKind Folding { get; }

    public override string ToString() => Name;

    public static EditorLanguage PlainText { get; } = new("Plain text", null, FoldingKind.None, ".txt .text");

    public static IReadOnlyList<EditorLanguage> All { get; } =
    [
        PlainText,
        new("C#", "csharp", FoldingKind.Braces, ".cs .csx"),
        new("C / C++", "cpp", FoldingKind.Braces, ".c .h .cpp .cc .cxx .hpp .hh .hxx .ino"),
        new("Java", "java", FoldingKind.Braces, ".java"),
        new("JavaScript", "javascript", FoldingKind.Braces, ".js .mjs .cjs .jsx", @"^#!.*\bnode\b"),
        new("TypeScript", "typescript", FoldingKind.Braces, ".ts .mts .cts .tsx"),
        new("JSON", "json", FoldingKind.Braces, ".json .jsonc"),
        new("XML", "xml", FoldingKind.Xml, ".xml .xaml .axaml .csproj .props .targets .config .svg .xsd .xsl .xslt .resx .nuspec .plist", @"^\s*<\?xml"),
        new("HTML", "html", FoldingKind.Indent, ".html .htm .xhtml", @"^\s*<(!doctype html|html)"),
        new("CSS", "css", FoldingKind.Braces, ".css"),
        new("SCSS", "scss", FoldingKind.Braces, ".scss"),
        new("Less", "less", FoldingKind.Braces, ".less"),
        new("Python", "python", FoldingKind.Indent, ".py .pyw .pyi", @"^#!.*\bpython"),
        new("Shell", "shellscript", FoldingKind.Indent, ".sh .bash .zsh .ksh .bashrc .profile .bash_profile", @"^#!.*\b(ba|z|k|da)?sh\b"),
        new("PowerShell", "powershell", FoldingKind.Braces, ".ps1 .psm1 .psd1", @"^#!.*\bpwsh\b"),
        new("Batch", "bat", FoldingKind.None, ".bat .cmd"),
        new("YAML", "yaml", FoldingKind.Indent, ".yml .yaml"),
        new("TOML", "toml", FoldingKind.None, ".toml"),
        new("INI", "ini", FoldingKind.None, ".ini .cfg .conf .editorconfig .gitconfig"),
        new("Properties", "properties", FoldingKind.None, ".properties"),
        new("Markdown", "markdown", FoldingKind.None, ".md .markdown"),
        new("SQL", "sql", FoldingKind.None, ".sql"),
        new("Go", "go", FoldingKind.Braces, ".go"),
        new("Rust", "rust", FoldingKind.Braces, ".rs"),
        new("PHP", "php", FoldingKind.Braces, ".php", @"^<\?php"),
        new("Ruby", "ruby", FoldingKind.Indent, ".rb Gemfile Rakefile", @"^#!.*\bruby\b"),
        new("Perl", "perl", FoldingKind.Braces, ".pl .pm", @"^#!.*\bperl\b"),
        new("Lua", "lua", FoldingKind.Indent, ".lua", @"^#!.*\blua\b"),
        new("F#", "fsharp", FoldingKind.Indent, ".fs .fsx .fsi"),
        new("Visual Basic", "vb", FoldingKind.None, ".vb"),
        new("Swift", "swift", FoldingKind.Braces, ".swift"),
        new("Dart", "dart", FoldingKind.Braces, ".dart"),
        new("Groovy", "groovy", FoldingKind.Braces, ".groovy .gradle Jenkinsfile"),
        new("Dockerfile", "dockerfile", FoldingKind.None, ".dockerfile Dockerfile Containerfile"),
        new("Makefile", "makefile", FoldingKind.None, ".mk Makefile GNUmakefile"),
        new("Diff", "diff", FoldingKind.None, ".diff .patch", @"^(diff |--- |Index: )"),
        new("Log", "log", FoldingKind.None, ".log"),
    ];

    /// <summary>
    /// The language of a file: by its name (its extension, or the whole name for files like
    /// Makefile), else by its first line (a #! line, an XML declaration), else plain text.
    /// </summary>
    public static EditorLanguage Detect(string fileName, string? firstLine)
    {
        string name = Path.GetFileName(fileName);
        string extension = Path.GetExtension(name);
        // A name without any other dot, like ".bashrc", is its own extension.
        return All.FirstOrDefault(language => language._names.Any(known =>
                   known.Equals(name, StringComparison.OrdinalIgnoreCase) || known.StartsWith('.') && known.Equals(extension, StringComparison.OrdinalIgnoreCase)))
               ?? (firstLine == null ? null : All.FirstOrDefault(language => language._firstLine?.IsMatch(firstLine) == true))
               ?? PlainText;
    }
}
