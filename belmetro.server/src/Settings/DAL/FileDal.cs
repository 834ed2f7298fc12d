/*
 * Stores the server's group list, user list and core configuration as indented UTF-8 JSON files
 * under ApplicationInfo.LocalApplicationData, and keeps one picture file per user or share id in
 * subfolders there. Each settings file has its own lock for threads in this process, while
 * ReadFile and WriteFile retry on IOException to cope with other processes. Saves write a temp
 * sibling first and then move it over the target, so a reader sees either the old content or the
 * new. Picture saves first load the settings to check that the id is known.
 */
using Newtonsoft.Json;
using System.Linq;
using System.Text;
using belmetro.core.Utils;

namespace belmetro.server.Settings.DAL
{
    public static class FileDal
    {
        /// <summary>
        /// 1,048,576 bytes; SavePicture rejects longer input, and LoadPicture returns null for a
        /// longer stored file.
        /// </summary>
        public const int MaxPictureBytes = 1024 * 1024;

        /// <summary>
        /// One lock per settings file, so two calls on the same file take turns, while calls on
        /// different files can overlap.
        /// </summary>
        private static readonly object ServerGroupSettingsFileLock = new();
        private static readonly object ServerUserSettingsFileLock = new();
        private static readonly object ServerSettingsFileLock = new();

        /// <summary>Reads a shared file, tolerating a momentary writer in another process.</summary>
        private static byte[] ReadFile(string filePath)
        {
            IOException? lastError = null;

            // Up to 20 attempts, 25 ms apart, before the last IOException is rethrown.
            // FileNotFoundException and EndOfStreamException are IOExceptions too, so these cases
            // are also retried: a file removed after the callers' File.Exists check, or a file
            // that shrinks while ReadExactly fills the buffer sized when it was opened.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets other handles read or write the file while it is
                    // open here.
                    using (FileStream stream = new FileStream(filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite))
                    {
                        byte[] buffer = new byte[stream.Length];
                        stream.ReadExactly(buffer);

                        return buffer;
                    }
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    Thread.Sleep(25);
                }
            }

            throw lastError!;
        }

        /// <summary>Writes a shared file, so a reader never sees a half-written one.</summary>
        private static void WriteFile(string filePath, byte[] data)
        {
            // Another process may be reaching the same settings, so write the change to a
            // sibling first and put it in place in one step.
            string tempFilePath = filePath + ".writing";

            // FileMode.Create truncates a temp file left by an earlier failed save; an IOException
            // here is not retried.
            using (FileStream stream = new FileStream(tempFilePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(data, 0, data.Length);
            }

            // And the other process may be reading the old file at that very moment, hence
            // the handful of attempts before the change is given up on.
            IOException? lastError = null;

            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    File.Move(tempFilePath,
                        filePath,
                        true);

                    return;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    Thread.Sleep(25);
                }
            }

            // After 20 failed moves the temp file is removed, and the old settings file stays as
            // it was.
            File.Delete(tempFilePath);

            throw lastError!;
        }

        /// <summary>
        /// Replaces the whole group file with the given list and merges nothing, so a change to one
        /// group needs the full list passed back.
        /// </summary>
        public static void SaveGroupsSettings(List<Settings.Models.GroupModels.ShareGroup> groups)
        {
            lock (ServerGroupSettingsFileLock)
            {               
                if (!Directory.Exists(ApplicationInfo.LocalApplicationData))
                {
                    Directory.CreateDirectory(ApplicationInfo.LocalApplicationData);
                }

                string settingsFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, "ServerGroupSettings.json");
                string jsonString = JsonConvert.SerializeObject(groups, Formatting.Indented);
                byte[] data = Encoding.UTF8.GetBytes(jsonString);

                WriteFile(settingsFilePath, data);
            }
        }

        /// <summary>
        /// Returns an empty list when no file exists or its JSON is the literal null. Unlike
        /// LoadUserSettings, malformed JSON is not caught, and its exception reaches the caller.
        /// </summary>
        public static List<Settings.Models.GroupModels.ShareGroup> LoadGroupsSettings()
        {
            lock (ServerGroupSettingsFileLock)
            {              
                if (!Directory.Exists(ApplicationInfo.LocalApplicationData))
                {
                    Directory.CreateDirectory(ApplicationInfo.LocalApplicationData);
                }

                string settingsFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, "ServerGroupSettings.json");
                if (!File.Exists(settingsFilePath))
                {
                    return new List<Settings.Models.GroupModels.ShareGroup>();
                }

                byte[] data = ReadFile(settingsFilePath);

                string jsonString = Encoding.UTF8.GetString(data);
                return JsonConvert.DeserializeObject<List<Settings.Models.GroupModels.ShareGroup>>(jsonString) ?? new List<Settings.Models.GroupModels.ShareGroup>();
            }
        }

        public static void SaveUserSettings(List<Settings.Models.FileServerUser> users)
        {
            lock (ServerUserSettingsFileLock)
            {               
                if (!Directory.Exists(ApplicationInfo.LocalApplicationData))
                {
                    Directory.CreateDirectory(ApplicationInfo.LocalApplicationData);
                }

                string settingsFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, "ServerUserSettings.json");
                string jsonString = JsonConvert.SerializeObject(users, Formatting.Indented);
                byte[] data = Encoding.UTF8.GetBytes(jsonString);

                WriteFile(settingsFilePath, data);
            }
        }

        /// <summary>
        /// A missing file, JSON null and any deserialization error all yield an empty list, so a
        /// corrupt file looks the same as no users. IOExceptions from ReadFile still propagate,
        /// since they are raised before the try.
        /// </summary>
        public static List<Settings.Models.FileServerUser> LoadUserSettings()
        {
            lock (ServerUserSettingsFileLock)
            {            
                if (!Directory.Exists(ApplicationInfo.LocalApplicationData))
                {
                    Directory.CreateDirectory(ApplicationInfo.LocalApplicationData);
                }

                string settingsFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, "ServerUserSettings.json");
                if (!File.Exists(settingsFilePath))
                {
                    return new List<Settings.Models.FileServerUser>();
                }

                byte[] data = ReadFile(settingsFilePath);

                string jsonString = Encoding.UTF8.GetString(data);
           
                try
                {
                    return JsonConvert.DeserializeObject<List<Settings.Models.FileServerUser>>(jsonString) ?? new List<Settings.Models.FileServerUser>();
                }
                catch (Exception)
                {
                    return new List<Settings.Models.FileServerUser>();
                }
            }
        }
        /// <summary>
        /// A picture is stored only for an id already in the saved user list. The user lock is held
        /// just for that load, not while the picture is written.
        /// </summary>
        public static void SaveUserPicture(Guid userId, byte[] picture)
        {
            bool userExists = FileDal.LoadUserSettings().Any(u => u.UserId == userId);

            if (!userExists)
            {
                throw new InvalidOperationException($"There is no user {userId} to give a picture.");
            }

            SavePicture("UserPictures", userId, picture);
        }

        public static byte[] LoadUserPicture(Guid userId)
        {
            return LoadPicture("UserPictures", userId);
        }
        /// <summary>
        /// A share is known if any group's GroupShares or any user's FileShareList holds its
        /// ShareId; the || skips loading the user file when a group share matches.
        /// </summary>
        public static void SaveSharePicture(Guid shareId, byte[] picture)
        {
            bool shareExists = FileDal.LoadGroupsSettings()
                .Any(g => g.GroupShares.Any(s => s.ShareId == shareId))
                || FileDal.LoadUserSettings()
                .Any(u => u.FileShareList.Any(s => s.ShareId == shareId));

            if (!shareExists)
            {
                throw new InvalidOperationException($"There is no share {shareId} to give a picture.");
            }

            SavePicture("SharePictures", shareId, picture);
        }

        public static byte[] LoadSharePicture(Guid shareId)
        {
            return LoadPicture("SharePictures", shareId);
        }

        /// <summary>
        /// Shared by both picture kinds. The file is named after the id with a .jpeg extension
        /// whatever the bytes are, and it is written in place, without a lock or temp file. A null
        /// or empty picture deletes the stored file.
        /// </summary>
        private static void SavePicture(string folder, Guid id, byte[] picture)
        {
            if (id == Guid.Empty)
            {
                throw new InvalidOperationException("A picture needs the id of what it is for.");
            }

            // Testing for null first lets a null picture reach the delete branch. Example:
            // 1,500,000 bytes exceeds 1,048,576, and the message reads 1024 KB against 1464 KB,
            // both rounded down.
            if (picture != null && picture.Length > MaxPictureBytes)
            {
                throw new InvalidOperationException($"A picture may be at most {MaxPictureBytes / 1024} KB; this one is {picture.Length / 1024} KB.");
            }

            string picturesFolderPath = Path.Combine(ApplicationInfo.LocalApplicationData, folder);
            // This is also needed before the delete, since File.Delete throws when the folder is
            // missing but not when only the file is.
            Directory.CreateDirectory(picturesFolderPath);

            string pictureFilePath = Path.Combine(picturesFolderPath, $"{id}.jpeg");

            if (picture == null || picture.Length == 0)
            {
                File.Delete(pictureFilePath);
                return;
            }

            using (FileStream stream = new FileStream(pictureFilePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(picture, 0, picture.Length);
            }
        }

        /// <summary>
        /// Returns null, despite the declared type, when no picture is stored or the file exceeds
        /// MaxPictureBytes; reads are not retried as they are in ReadFile.
        /// </summary>
        private static byte[] LoadPicture(string folder, Guid id)
        {
            string pictureFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, folder, $"{id}.jpeg");
            if (!File.Exists(pictureFilePath))
            {
                return null!;
            }

            using (FileStream stream = new FileStream(pictureFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                if (stream.Length > MaxPictureBytes)
                {
                    return null!;
                }

                byte[] buffer = new byte[stream.Length];
                stream.ReadExactly(buffer);

                return buffer;
            }
        }

        /// <summary>
        /// Saved whole under its own lock, through the same temp-and-move write as the lists.
        /// </summary>
        public static void SaveFileServerCoreConfiguration(Settings.Models.FileServerCoreConfiguration settings)
        {
            lock (ServerSettingsFileLock)
            {             
                if (!Directory.Exists(ApplicationInfo.LocalApplicationData))
                {
                    Directory.CreateDirectory(ApplicationInfo.LocalApplicationData);
                }

                string settingsFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, "ServerCoreSettings.json");
                string jsonString = JsonConvert.SerializeObject(settings, Formatting.Indented);
                byte[] data = Encoding.UTF8.GetBytes(jsonString);

                WriteFile(settingsFilePath, data);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, its JSON fails to deserialize, or it holds the
        /// literal null, so callers must check for null.
        /// </summary>
        public static Settings.Models.FileServerCoreConfiguration LoadFileServerCoreConfiguration()
        {
            lock (ServerSettingsFileLock)
            {
                if (!Directory.Exists(ApplicationInfo.LocalApplicationData))
                {
                    Directory.CreateDirectory(ApplicationInfo.LocalApplicationData);
                }

                string settingsFilePath = Path.Combine(ApplicationInfo.LocalApplicationData, "ServerCoreSettings.json");
              
                if (!File.Exists(settingsFilePath))
                {
                    return null!;
                }

                byte[] data = ReadFile(settingsFilePath);
               
                string jsonString = Encoding.UTF8.GetString(data);
                try
                {
                    return JsonConvert.DeserializeObject<Settings.Models.FileServerCoreConfiguration>(jsonString);
                }
                catch
                {
                    return null!;
                }
            }
        }
       
    }
}
