/*
 * Holds one saved server login as a bindable object whose setters report changes through SetField,
 * and marks which properties go into the stored data. The password is never stored under its own
 * name: Password and EncryptedPassword read and write the same field, so the saving code puts the
 * protected text into that field on a copy before serialising, and the loading code puts the plain
 * text back. Copy and the copy constructor clone an account so that edits to one instance leave
 * the others untouched.
 */
using System.Runtime.Serialization;
using belmetro.avalonia.common.Mvvm;

namespace belmetro.avalonia.admintool.ServerConnectScreen;

[DataContract]
public class ServerAccountModel : ViewModelBase
{
    private bool _isServerSettings;
    private string _id;
    private string _name;
    private string _notes;
    private string _userName;
    /// <summary>
    /// Backs both Password and EncryptedPassword, so whether it holds plain or protected text
    /// depends on which code last set it.
    /// </summary>
    private string _password;
    private string _hostName;
    private ushort _port;
    private string _serverFingerprint;
    private bool _savePassword;

    [DataMember(Name = "IsServerSettings", IsRequired = true)]
    public bool IsServerSettings
    {
        get
        {
            return _isServerSettings;
        }
        set
        {
            SetField(ref _isServerSettings, value);
        }
    }

    [DataMember(Name = "Id", IsRequired = true)]
    public string Id
    {
        get
        {
            return _id;
        }
        set
        {
            SetField(ref _id, value);
        }
    }

    [DataMember(Name = "Name", IsRequired = true)]
    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            SetField(ref _name, value);
        }
    }

    [DataMember(Name = "Notes", IsRequired = true)]
    public string Notes
    {
        get
        {
            return _notes;
        }
        set
        {
            SetField(ref _notes, value);
        }
    }

    [DataMember(Name = "Username", IsRequired = true)]
    public string Username
    {
        get
        {
            return _userName;
        }
        set
        {
            SetField(ref _userName, value);
        }
    }

    /// <summary>
    /// Left out of serialisation, because the same value goes out through EncryptedPassword
    /// instead.
    /// </summary>
    [IgnoreDataMember]
    public string Password
    {
        get
        {
            return _password;
        }
        set
        {
            SetField(ref _password, value);
        }
    }

    [DataMember(Name = "EncryptedPassword", IsRequired = true)]
    public string EncryptedPassword
    {
        get
        {
            return _password;
        }
        set
        {
            // Reports the change under the name Password, so listeners of Password hear about it
            // even when the value arrives through this property.
            SetField(ref _password, value, nameof(Password));
        }
    }

    [DataMember(Name = "HostName", IsRequired = true)]
    public string HostName
    {
        get
        {
            return _hostName;
        }
        set
        {
            SetField(ref _hostName, value);
        }
    }

    [DataMember(Name = "Port", IsRequired = true)]
    public ushort Port
    {
        get
        {
            return _port;
        }
        set
        {
            SetField(ref _port, value);
        }
    }

    /// <summary>
    /// The only member allowed to be absent from stored data.
    /// </summary>
    [DataMember(Name = "ServerFingerprint", IsRequired = false)]
    public string ServerFingerprint
    {
        get
        {
            return _serverFingerprint;
        }
        set
        {
            SetField(ref _serverFingerprint, value);
        }
    }

    [DataMember(Name = "SavePassword", IsRequired = true)]
    public bool SavePassword
    {
        get
        {
            return _savePassword;
        }
        set
        {
            SetField(ref _savePassword, value);
        }
    }

    /// <summary>
    /// Each new account gets a fresh GUID string as its Id; the copy constructor skips this because
    /// Copy overwrites Id.
    /// </summary>
    public ServerAccountModel()
    {
        _id = Guid.NewGuid().ToString();
    }

    public ServerAccountModel(ServerAccountModel serverAccountModel)
    {
        Copy(serverAccountModel);
    }

    /// <summary>
    /// Assigns through the setters, so each copied value raises its change notification. Copying
    /// Password also carries whatever EncryptedPassword held, because both share one field.
    /// </summary>
    public void Copy(ServerAccountModel serverAccount)
    {
        IsServerSettings = serverAccount.IsServerSettings;
        Id = serverAccount.Id;
        Name = serverAccount.Name;
        Notes = serverAccount.Notes;
        Username = serverAccount.Username;
        Password = serverAccount.Password;
        HostName = serverAccount.HostName;
        Port = serverAccount.Port;
        SavePassword = serverAccount.SavePassword;
        ServerFingerprint = serverAccount.ServerFingerprint;
    }
}
