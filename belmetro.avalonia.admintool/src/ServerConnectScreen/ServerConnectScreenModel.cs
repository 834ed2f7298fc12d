/*
 * Keeps the list of saved server accounts in a JSON file under the local application data folder,
 * protecting passwords with the Windows data protection API for the current user. Save works on a
 * deep copy so that the live accounts keep their plain passwords. Load reads into a separate
 * object, then deep-copies it into this one, and falls back to an empty list when the file is
 * missing or nothing could be read.
 */
using System.Text;
using Newtonsoft.Json;
using belmetro.core.Utils;
using belmetro.core.Utils.Security;

namespace belmetro.avalonia.admintool.ServerConnectScreen;

public class ServerConnectScreenModel
{
    public string Version { get; set; } = "v1.0";
    public List<ServerAccountModel> Accounts { get; } = new();

    private static string FilePath => Path.Combine(AppPaths.LocalData, "AdminTool", "adminAccounts.json");

    public void Save()
    {
        // Encrypting in place would replace the plain password on the live accounts, since both
        // password properties share one field.
        var copy = new ServerConnectScreenModel();
        copy.Copy(this);

        foreach (var model in copy.Accounts)
        {
            if (model.SavePassword)
            {
                model.EncryptedPassword = DpApi.Protect(model.Password, Scope);
            }
            else
            {
                // Accounts that should not keep a password are written with a null value.
                model.EncryptedPassword = null;
            }
        }

        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonConvert.SerializeObject(copy, Formatting.Indented);
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes(json));
    }

    public void Load()
    {
        var path = FilePath;

        if (!File.Exists(path))
        {
            Copy(new ServerConnectScreenModel());
            return;
        }

        var json = Encoding.UTF8.GetString(File.ReadAllBytes(path));
        var model = JsonConvert.DeserializeObject<ServerConnectScreenModel>(json);

        if (model is null)
        {
            Copy(new ServerConnectScreenModel());
            return;
        }

        foreach (var account in model.Accounts)
        {
            account.Password = DpApi.Unprotect(account.EncryptedPassword ?? string.Empty, Scope);
        }

        Copy(model);
    }

    private const System.Security.Cryptography.DataProtectionScope Scope =
        System.Security.Cryptography.DataProtectionScope.CurrentUser;

    public void Copy(ServerConnectScreenModel serverConnectScreenModel)
    {
        Version = serverConnectScreenModel.Version;
        Accounts.Clear();

        foreach (var account in serverConnectScreenModel.Accounts)
        {
            Accounts.Add(new ServerAccountModel(account));
        }
    }
}
