using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using belmetro.core.Utils;
using belmetro.core.Utils.Security;

namespace belmetro.server.FileServer.ClientProfileManager
{
    /// <summary>
    /// Keeps every profile in one file; each public call reloads the whole file and, when it
    /// changes anything, rewrites the whole file.
    /// </summary>
    public static class ClientProfileManager
    {
        private static string DirectoryPath => Path.Combine(AppPaths.LocalData, "Client");
        private static string FilePath => Path.Combine(DirectoryPath, "profiles.json");

        public static Profiles LoadProfiles()
        {
            if (!File.Exists(FilePath))
                return new Profiles();

            byte[] jsonBytesLoad = File.ReadAllBytes(FilePath);
            // The file is read and written as UTF-16 (Encoding.Unicode), so both sides must keep
            // the same encoding.
            string jsonContentLoad = Encoding.Unicode.GetString(jsonBytesLoad);
            Profiles loaded = JsonConvert.DeserializeObject<Profiles>(jsonContentLoad) ?? new Profiles();
            // An older file with no Folders entry deserializes to null here; this keeps callers
            // from having to check for it.
            if (loaded.Folders == null) loaded.Folders = new List<string>();
            foreach (var profile in loaded.ClientProfiles)
                Decrypt(profile);

            return loaded;
        }

        public static ClientProfile GetClientProfile(string profileName)
        {
            return LoadProfiles().ClientProfiles
                .FirstOrDefault(p => p.Name == profileName);
        }

        public static void SaveProfile(ClientProfile updatedProfile)
        {
            var profiles = LoadProfiles();

            // Profiles with an empty Id never match, so a profile that has no Id yet is always
            // added as a new one.
            var existing = profiles.ClientProfiles
                .FirstOrDefault(p => p.Id == updatedProfile.Id && !string.IsNullOrEmpty(p.Id));

            // This runs before Copy so that a null Password keeps the stored ciphertext instead of
            // erasing it.
            Encrypt(updatedProfile, existing);

            if (existing != null)
            {
                existing.Copy(updatedProfile);
            }
            else
            {
                if (string.IsNullOrEmpty(updatedProfile.Id))
                    updatedProfile.Id = Guid.NewGuid().ToString();

                profiles.ClientProfiles.Add(updatedProfile);
            }

            Write(profiles);
        }

        public static void SaveProfiles(List<ClientProfile> updatedProfiles)
        {
            SaveProfiles(updatedProfiles, null);
        }

        public static void SaveProfiles(List<ClientProfile> updatedProfiles, IEnumerable<string> folders)
        {
            var current = LoadProfiles();
            // The list passed in replaces the stored list completely; profiles left out of it are
            // dropped.
            var updated = new Profiles
            {
                Version = current.Version,
                Folders = folders != null ? folders.ToList() : current.Folders,
            };

            foreach (var profile in updatedProfiles)
            {
                if (string.IsNullOrEmpty(profile.Id))
                    profile.Id = Guid.NewGuid().ToString();

                // The stored match is looked up by Id after a new Id is assigned, so new profiles
                // find nothing and keep their own ciphertext.
                Encrypt(profile, current.ClientProfiles.FirstOrDefault(p => p.Id == profile.Id));
                updated.ClientProfiles.Add(profile);
            }

            Write(updated);
        }

        public static bool DeleteProfile(string profileName = null, string profileId = null)
        {
            if (profileName == null && profileId == null)
                return false;

            var profiles = LoadProfiles();

            // When profileId is given it wins over profileName, and only the first match is
            // removed.
            int index = profiles.ClientProfiles.FindIndex(p => profileId == null ? p.Name == profileName : p.Id == profileId);
            if (index < 0)
                return false;

            profiles.ClientProfiles.RemoveAt(index);
            Write(profiles);
            return true;
        }

        public static void ClearProfiles()
        {
            var profiles = LoadProfiles();
            profiles.ClientProfiles.Clear();
            Write(profiles);
        }

        private static void Decrypt(ClientProfile profile)
        {
            // A secret that cannot be unprotected, such as one saved by another user or on another
            // machine, comes back null rather than throwing.
            profile.Password = DpApi.TryUnprotect(profile.PasswordEncrypted, out var password, DataProtectionScope.CurrentUser) ? password : null;
            profile.ProxyPassword = DpApi.TryUnprotect(profile.ProxyPasswordEncrypted, out var proxyPassword, DataProtectionScope.CurrentUser) ? proxyPassword : null;
        }

        private static void Encrypt(ClientProfile profile, ClientProfile? stored)
        {
            // A null plaintext means "unchanged": it falls back to the stored ciphertext, then to
            // the profile's own. A non-null one, even empty, is protected again.
            profile.PasswordEncrypted = profile.Password == null ? stored?.PasswordEncrypted ?? profile.PasswordEncrypted : DpApi.Protect(profile.Password, DataProtectionScope.CurrentUser);
            profile.ProxyPasswordEncrypted = profile.ProxyPassword == null ? stored?.ProxyPasswordEncrypted ?? profile.ProxyPasswordEncrypted : DpApi.Protect(profile.ProxyPassword, DataProtectionScope.CurrentUser);
        }

        private static void Write(Profiles profiles)
        {
            byte[] jsonBytesSave = Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(profiles, Newtonsoft.Json.Formatting.Indented));
            Directory.CreateDirectory(DirectoryPath);
            // The file is written to a temp file and flushed to disk, then moved over the real
            // one, so a crash leaves the old file or the new one and never a half-written file.
            var tempPath = FilePath + ".tmp";
            using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, System.IO.FileShare.None)) { output.Write(jsonBytesSave, 0, jsonBytesSave.Length); output.Flush(flushToDisk: true); }
            File.Move(tempPath, FilePath, overwrite: true);
        }
    }
}
