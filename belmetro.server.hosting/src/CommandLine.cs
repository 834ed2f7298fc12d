using System.Globalization;

namespace belmetro.server.hosting;

/// <summary>Why the command was refused. Shown together with the usage text.</summary>
public sealed class UsageException : Exception
{
    public UsageException(string message) : base(message) { }
}

/// <summary>
/// A small, deliberately dependency-free parser for a command-line surface that
/// needs a richer shape than "--port N": subcommands, repeated options and numeric
/// values that are *validated* rather than clamped.
/// </summary>
/// <remarks>
/// <para>Grammar, chosen to match .NET conventions:</para>
/// <list type="bullet">
/// <item><description><c>--name value</c> and <c>--name=value</c> are the same;</description></item>
/// <item><description>flags are knowable: a flag that is present has no "value" and never
/// swallows the next word, so <c>--json status</c> is unambiguous;</description></item>
/// <item><description><c>-v</c> and friends are short aliases for the same flags;</description></item>
/// <item><description>everything that is not an option is a <c>Word</c> (a command, or an
/// argument to one), in order;</description></item>
/// <item><description><c>--</c> ends option parsing so a literal word may start with <c>-</c>.</description></item>
/// </list>
/// <para>
/// Unknown options, unknown flags and malformed numbers are an error, never ignored.
/// A misspelt <c>--connextions</c> that was silently dropped would leave an operator
/// believing a limit had been imposed when it was not.
/// </para>
/// </remarks>
public sealed class CommandLine
{
    /// <summary>Options that never take a value. Closed on purpose.</summary>
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
    {
        "help", "verbose", "quiet", "json",
        "no-admin", "admin", "password-stdin", "no-password", "must-change", "read-only", "default",
        "print", "no-start", "start", "console", "yes",
        // remote-control method overrides
        "vnc", "rdp", "off", "login", "agent",
    };

    /// <summary>Single-letter aliases. Only flags get one; an option is always spelt out.</summary>
    private static readonly Dictionary<char, string> Short = new()
    {
        ['h'] = "help", ['v'] = "verbose", ['q'] = "quiet", ['?'] = "help",
    };

    /// <summary>Parses the arguments that follow the program name.</summary>
    /// <exception cref="UsageException">The arguments do not form a valid command line.</exception>
    public static CommandLine Parse(IEnumerable<string> args)
    {
        var cmd = new CommandLine();
        using var e = args.GetEnumerator();
        var endOfOptions = false;

        while (e.MoveNext())
        {
            var raw = e.Current;

            // Only an argument of two or more characters starting with '-' can be an option, so a
            // lone "-" is kept as a word, and so is everything after "--".
            if (endOfOptions || raw.Length < 2 || raw[0] != '-')
            {
                cmd.Words.Add(raw);
                continue;
            }

            // "--" and the single-dash forms: "-v" and the bundle "-vq".
            if (raw == "--") { endOfOptions = true; continue; }

            // A single dash starts a bundle of short letters, so "-5" is read as the letter '5'
            // and refused; a word like that has to follow "--".
            if (raw[1] != '-')
            {
                // A run of single letters is several flags at once ("-vq"). No run may
                // contain a letter that is not a known flag: that would otherwise be
                // accepted and never have any effect.
                var letters = raw[1..];
                foreach (var c in letters)
                {
                    if (!Short.TryGetValue(c, out var name))
                        throw new UsageException($"Unknown option -{c}.");

                    // A short letter always stores "true", and repeating a letter changes nothing.
                    cmd._options[name] = "true";
                }
                continue;
            }

            var body = raw[2..];
            string? inline = null;
            var eq = body.IndexOf('=');
            // The split is at the first '=' only, so "--name=a=b" gives "a=b", and "--name=" gives
            // an empty value.
            if (eq >= 0) { inline = body[(eq + 1)..]; body = body[..eq]; }

            // A flag may still carry an inline value: "--json=false" is stored as "false", which
            // Has then reports as not given.
            if (Flags.Contains(body))
            {
                cmd._options[body] = inline ?? "true";
                continue;
            }

            // Everything else is an option and takes a value, either inline
            // ("--port=80") or as the next word.
            if (inline != null)
            {
                cmd._options[body] = inline;
                continue;
            }

            // The next word is taken whatever it looks like, so "--port --json" sets port to
            // "--json".
            if (!e.MoveNext())
                throw new UsageException($"--{body} needs a value.");

            // A later occurrence of an option replaces the earlier value.
            cmd._options[body] = e.Current;
        }

        return cmd;
    }

    private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Commands and their arguments, in order.</summary>
    public List<string> Words { get; } = new();

    /// <summary>Whether a flag or an option was given at all.</summary>
    public bool Has(string name) => _options.TryGetValue(name, out var v) && v != "false";

    /// <summary>The raw value of an option, or null if it was not given.</summary>
    public string? Get(string name) => _options.TryGetValue(name, out var v) ? v : null;

    /// <summary>Every option and flag that was actually given, whether or not it was a known one.</summary>
    public IEnumerable<string> OptionNames => _options.Keys;

    /// <summary>
    /// A whole number from <paramref name="min"/> to <paramref name="max"/>.
    /// </summary>
    /// <exception cref="UsageException">The value given is not a whole number in range.</exception>
    public int? GetInt(string name, int min, int max)
    {
        var raw = Get(name);
        if (raw is null) return null;

        // The range is inclusive and parsing ignores the current culture; NumberStyles.Integer
        // allows a sign and surrounding white space. With min 1 and max 65535, " 80 " gives 80 and
        // "70000" throws.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            || value < min || value > max)
        {
            throw new UsageException($"--{name} must be a whole number from {min} to {max}, not '{raw}'.");
        }

        return value;
    }

    /// <summary>The word at <paramref name="index"/>; throws if the user left it out.</summary>
    public string Word(int index, string what) =>
        index < Words.Count ? Words[index] : throw new UsageException($"Missing {what}.");

    /// <summary>
    /// Rejects any option this command does not know, naming it.
    /// </summary>
    /// <remarks>
    /// Called once a command has parsed its own options. The common ones are allowed
    /// everywhere, so every command accepts them implicitly.
    /// </remarks>
    public void Allow(params string[] names)
    {
        // These four are accepted for every command on top of the names passed in.
        var known = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase)
        {
            "help", "verbose", "quiet", "data-dir",
        };
        // The first unknown name found throws, so only one is reported per run.
        foreach (var given in _options.Keys)
            if (!known.Contains(given))
                throw new UsageException($"--{given} is not an option here.");
    }

    /// <summary>
    /// Makes the data location explicit without being a required configuration.
    /// </summary>
    public void ApplyDataDir()
    {
        var dir = Get("data-dir");
        if (dir is not null)
            Environment.SetEnvironmentVariable("BELMETRO_SERVER_DATA", Path.GetFullPath(dir));
    }
}
