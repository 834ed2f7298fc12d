using System.Security.Cryptography;
using belmetro.server.Settings;

namespace belmetro.avalonia.admintool.ServerManager;

/// <summary>
/// A random password the server's own rules take: capitals, small letters, digits and symbols,
/// drawn from the system's cryptographic generator and checked with <see cref="PasswordAnalyzer"/>.
/// </summary>
public static class RandomPassword
{
    private const string Capitals = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Smalls = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!#$%&*+-=?@_";

    public static string Generate(int length)
    {
        var all = Capitals + Smalls + Digits + Symbols;
        while (true)
        {
            // One of each kind first, the rest from all of them, then shuffled, so every kind is
            // there whatever the length.
            var chars = new List<char>
            {
                Pick(Capitals), Pick(Smalls), Pick(Digits), Pick(Symbols),
            };
            while (chars.Count < length)
            {
                chars.Add(Pick(all));
            }
            var password = new string(chars.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());

            // A draw the analyser finds too predictable (a run, a sequence) is drawn again.
            if (PasswordAnalyzer.ScorePassword(password).MeetsRequirements)
            {
                return password;
            }
        }
    }

    private static char Pick(string from) => from[RandomNumberGenerator.GetInt32(from.Length)];
}
