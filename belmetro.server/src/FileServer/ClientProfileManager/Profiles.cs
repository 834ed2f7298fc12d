using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace belmetro.server.FileServer.ClientProfileManager
{
    [DataContract]
    public class Profiles
    {
        /// <summary>
        /// Separates the levels of a nested folder path inside a Folders entry.
        /// </summary>
        public const char FolderSeparator = '/';

        /// <summary>
        /// A deep copy: the folder list and every profile are new objects, so later edits to the
        /// source do not reach this one.
        /// </summary>
        public void Copy(Profiles profiles)
        {
            Version = profiles.Version;
            Folders = new List<string>(profiles.Folders);
            ClientProfiles.Clear();
            foreach (var profile in profiles.ClientProfiles)
                ClientProfiles.Add(new ClientProfile(profile));
        }

        [DataMember(Name = nameof(Version), IsRequired = true)]
        public string Version { get; set; } = "v1.0";

        [DataMember(Name = nameof(ClientProfiles), IsRequired = true)]
        public List<ClientProfile> ClientProfiles { get; set; } = new();

        [DataMember(Name = nameof(Folders), IsRequired = false)]
        public List<string> Folders { get; set; } = new();
    }
}
