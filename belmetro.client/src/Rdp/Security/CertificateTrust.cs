using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using belmetro.core.Utils;
using Formatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using JsonException = Newtonsoft.Json.JsonException;

namespace belmetro.client.Rdp.Security;

/// <summary>
/// The fingerprints of the RDP servers known so far, kept per host and port. The first
/// fingerprint seen is remembered (trust on first use), and a different one is reported
/// as a change. The file may be shared by several clients, so every save is under a lock,
/// in the process and between processes, so that no client loses another's entries
/// </summary>
public sealed class CertificateTrust
{
    private static readonly object WriteLock = new();
    private readonly string _path;

    public CertificateTrust(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.LocalData, "Client", "known_rdp_hosts.json");
    }

    /// <summary>
    /// SHA-256 of the DER certificate as uppercase hex pairs joined by colons, 95 characters in
    /// all, for example "AB:01:...".
    /// </summary>
    public static string Fingerprint(X509Certificate certificate)
        => string.Join(":", SHA256.HashData(certificate.Export(X509ContentType.Cert)).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    public (TrustState State, string? Known) Check(string key, string fingerprint)
    {
        if (!Load().TryGetValue(key, out var known))
        {
            return (TrustState.New, null);
        }
        // Both stored and new fingerprints are compared without regard to case, so a hand-edited
        // lowercase entry still matches.
        return (string.Equals(known, fingerprint, StringComparison.OrdinalIgnoreCase) ? TrustState.Known : TrustState.Changed, known);
    }

    /// <summary>Remembers the fingerprint the server identifies itself with and, with
    /// <paramref name="nla"/>, that the host was logged in to with Network Level Authentication</summary>
    public void Remember(string key, string fingerprint, bool nla)
    {
        Update(all =>
        {
            all[key] = fingerprint;
            if (nla)
            {
                // The NLA mark lives in the same file under a prefixed key, so it follows the
                // host's entry and needs no second file.
                all[NlaKey(key)] = "yes";
            }
        });
    }

    /// <summary>Whether the host is marked as logged in to with Network Level Authentication</summary>
    public bool UsedNla(string key) => Load().ContainsKey(NlaKey(key));

    /// <summary>Marks the host as logged in to with Network Level Authentication, unless it already is</summary>
    public void RememberNla(string key)
    {
        // Checking first avoids taking both locks and rewriting the file when the mark is already
        // there.
        if (!UsedNla(key))
        {
            Update(all => all[NlaKey(key)] = "yes");
        }
    }

    private static string NlaKey(string key) => "nla|" + key;

    private void Update(Action<Dictionary<string, string>> change)
    {
        var directory = Path.GetDirectoryName(_path)!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            // Created with owner-only access on Unix, so other users cannot read or replace the
            // file of known hosts.
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // The in-process lock comes before the file lock, so threads of one process queue here
        // instead of spinning on the lock file.
        lock (WriteLock)
        {
            using var lockFile = HoldLockFile();
            // Loading again under the locks, after they are held, keeps the entries another client
            // saved in the meantime.
            var all = Load();
            change(all);
            // A unique temporary name means concurrent writers never write into the same file
            // before the move.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonConvert.SerializeObject(all, Formatting.Indented));
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                // Replacing the file by a move means readers see either the old or the new
                // content, never a partial write.
                File.Move(temp, _path, true);
            }
            finally
            {
                // Only still there when the write or move failed; a successful move leaves nothing
                // to delete.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
    }

    private FileStream HoldLockFile()
    {
        var path = _path + ".lock";
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Exclusive share is what locks out other processes; DeleteOnClose removes the
                // lock file when the lock is released.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        // Hosts are matched without regard to case, so "Server:3389" and "server:3389" are one
        // entry.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_path))
        {
            return result;
        }
        try
        {
            var read = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path));
            if (read != null)
            {
                foreach (var pair in read)
                {
                    // TryAdd keeps the first of entries differing only by case instead of failing
                    // on the duplicate.
                    result.TryAdd(pair.Key, pair.Value);
                }
            }
            return result;
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException)
        {
            // A damaged file stops the connection rather than being treated as empty, which would
            // silently trust every host again.
            throw new RdpException($"The remembered RDP server identities in {_path} cannot be read ({ex.Message}). " +
                                   "Repair the file, or move it aside to start again with none kept.");
        }
    }
}
