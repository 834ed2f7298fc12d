using System.Runtime.Serialization;
using System;

namespace belmetro.server.FileServer.ClientProfileManager;

/// <summary>
/// Definition of a SFTP Client Profile.
/// This is used as a datacontract for communication with the SFTP client
/// </summary>
[DataContract]
public class ClientProfile
{
    #region Public properties
    /// <summary>
    /// GUID Profile ID
    /// </summary>
    [DataMember(Name = "Id", IsRequired = true)]
    public string Id { get; set; }

    /// <summary>
    /// Display Name
    /// </summary>
    [DataMember(Name = "Name", IsRequired = true)]
    public string Name { get; set; }

    /// <summary>
    /// Logon UserName
    /// </summary>
    [DataMember(Name = "UserName", IsRequired = true)]
    public string UserName { get; set; }

    /// <summary>
    /// Logon Password
    /// </summary>
    [IgnoreDataMember]
    public string Password { get; set; }

    /// <summary>
    /// Logon Password encrypted
    /// </summary>
    [DataMember(Name = "PasswordEncrypted", IsRequired = true)]
    public string PasswordEncrypted { get; set; }

    /// <summary>
    /// Host Name or IP address
    /// </summary>
    [DataMember(Name = "HostName", IsRequired = true)]
    public string HostName { get; set; }

    /// <summary>
    /// SFTP Server Port number
    /// </summary>
    [DataMember(Name = "Port", IsRequired = true)]
    public ushort Port { get; set; }

    /// <summary>
    /// # concurrent File server connections
    /// </summary>
    [DataMember(Name = "Connections", IsRequired = true)]
    public ushort Connections { get; set; }

    /// <summary>
    /// Additional free text notes for this profile
    /// </summary>
    [DataMember(Name = "Notes", IsRequired = false)]
    public string Notes { get; set; }

    /// <summary>
    /// Local default directory
    /// </summary>
    [DataMember(Name = "DefaultLocalDirectory", IsRequired = false)]
    public string DefaultLocalDirectory { get; set; }

    /// <summary>
    /// Remote default share
    /// </summary>
    [DataMember(Name = "DefaultRemoteShare", IsRequired = false)]
    public string DefaultRemoteShare { get; set; }

    /// <summary>
    /// Remote default directory
    /// </summary>
    [DataMember(Name = "DefaultRemoteDirectory", IsRequired = false)]
    public string DefaultRemoteDirectory { get; set; }

    #region Proxy
    /// <summary>
    /// Use Proxy server
    /// </summary>
    [DataMember(Name = "UseProxy", IsRequired = true)]
    public bool UseProxy { get; set; }

    /// <summary>
    /// Proxy Type, (Http / Socks4 / Socks5)
    /// </summary>
    [DataMember(Name = "ProxyType", IsRequired = true)]
    public string ProxyType { get; set; }

    /// <summary>
    /// Proxy Server Host Name or IP address
    /// </summary>
    [DataMember(Name = "ProxyServer", IsRequired = true)]
    public string ProxyServer { get; set; }

    /// <summary>
    /// Proxy Server Port number
    /// </summary>
    [DataMember(Name = "ProxyPort", IsRequired = true)]
    public ushort ProxyPort { get; set; }

    /// <summary>
    /// Proxy Server User Name
    /// </summary>
    [DataMember(Name = "ProxyUser", IsRequired = true)]
    public string ProxyUser { get; set; }

    /// <summary>
    /// Proxy Server Password
    /// </summary>
    [IgnoreDataMember]
    public string ProxyPassword { get; set; }

    /// <summary>
    /// Proxy Server Passowrd encrypted
    /// </summary>
    [DataMember(Name = "ProxyPasswordEncrypted", IsRequired = true)]
    public string ProxyPasswordEncrypted { get; set; }
    #endregion Proxy

    /// <summary>
    /// SSH host-key fingerprint of the server
    /// </summary>
    [DataMember(Name = "ServerFingerprint", IsRequired = false)]
    public string ServerFingerprint { get; set; }

    /// <summary>
    /// Folder path (Folders don't exist and are part of the Profile's name)
    /// </summary>
    [DataMember(Name = "Folder", IsRequired = false)]
    public string Folder { get; set; }

    /// <summary>
    /// Display Name based on ProfileName and Folder
    /// </summary>
    [IgnoreDataMember]                  // Not part of the client profile definition
    public string DisplayName
    {
        get
        {
            // Folder uses '/' as a separator and each one gets spaces around it, so Folder
            // "Sites/Prod" with Name "Web" shows as "Sites / Prod / Web". A null Name here still
            // gives "Sites / Prod / ", since concatenation treats null as empty.
            if (!string.IsNullOrEmpty(Folder))
                return Folder.Replace('/'.ToString(), " / ", StringComparison.Ordinal) + " / " + Name;

            // Without a folder the display name is just Name, and it is never null.
            return Name ?? string.Empty;
        }
    }
    #endregion Public properties

    #region Constructor ClientProfile
    /// <summary>
    /// Instantiate a default empty ClientProfile
    /// </summary>
    public ClientProfile()
    {
    }

    /// <summary>
    /// Instantiate a ClientProfile based on the provided source
    /// </summary>
    /// <param name="clientProfile">The profile source</param>
    public ClientProfile(ClientProfile clientProfile)
    {
        // The copy constructor goes through Copy, so both follow the same property list.
        Copy(clientProfile);
    }
    #endregion Constructor ClientProfile

    /// <summary>
    /// Copies every stored property from the source. A property added to the class must also be
    /// added here, or copies will silently drop it. A null source throws on the first read.
    /// DisplayName is derived from Folder and Name, so it is not copied.
    /// </summary>
    public void Copy(ClientProfile clientProfile)
    {
        // Id is copied as well, so the copy has the same profile identity as its source.
        Id = clientProfile.Id;
        Name = clientProfile.Name;
        UserName = clientProfile.UserName;
        // The plain passwords are copied too, even though they are not serialized, so the copy
        // keeps any in-memory secret the source holds.
        Password = clientProfile.Password;
        PasswordEncrypted = clientProfile.PasswordEncrypted;
        HostName = clientProfile.HostName;
        Port = clientProfile.Port;
        Connections = clientProfile.Connections;
        Notes = clientProfile.Notes;
        DefaultLocalDirectory = clientProfile.DefaultLocalDirectory;
        DefaultRemoteShare = clientProfile.DefaultRemoteShare;
        DefaultRemoteDirectory = clientProfile.DefaultRemoteDirectory;
        UseProxy = clientProfile.UseProxy;
        ProxyType = clientProfile.ProxyType;
        ProxyServer = clientProfile.ProxyServer;
        ProxyPort = clientProfile.ProxyPort;
        ProxyUser = clientProfile.ProxyUser;
        ProxyPassword = clientProfile.ProxyPassword;
        ProxyPasswordEncrypted = clientProfile.ProxyPasswordEncrypted;
        ServerFingerprint = clientProfile.ServerFingerprint;
        Folder = clientProfile.Folder;
    }
}
