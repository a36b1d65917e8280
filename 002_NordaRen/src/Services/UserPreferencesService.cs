/*
 * Keeps one UserPreferences object as indented JSON in Config/UserPreferences.json under the
 * program directory. Loading never throws: a missing, unreadable or null file yields a new default
 * object. Saving lets I/O errors reach the caller. Reset writes the defaults through the same save
 * path, so it also stamps the save time.
 */
using NordaRen.Common.Models;
using System.IO;
using System.Text.Json;

namespace NordaRen.Services
{
    /// <summary>
    /// 用户偏好设置服务
    /// 偏好保存在程序目录下的 Config/UserPreferences.json
    /// </summary>
    public class UserPreferencesService : IUserPreferencesService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly string _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "UserPreferences.json");

        /// <summary>
        /// 保存偏好设置，并记录保存时间
        /// </summary>
        public void SavePreferences(UserPreferences preferences)
        {
            // This stamps the caller's own object, so the caller sees the new SavedAt as well.
            preferences.SavedAt = DateTime.Now;
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(preferences, JsonOptions));
        }

        /// <summary>
        /// 加载偏好设置，文件不存在或无法读取时返回默认设置
        /// </summary>
        public UserPreferences LoadPreferences()
        {
            try
            {
                return JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(_filePath), JsonOptions) ?? new UserPreferences();
            }
            catch (Exception)
            {
                return new UserPreferences();
            }
        }

        public void ResetToDefaults()
        {
            SavePreferences(new UserPreferences());
        }
    }
}
