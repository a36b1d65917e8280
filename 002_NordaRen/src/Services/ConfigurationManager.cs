/*
 * Stores production configurations as indented JSON files, by default in Config/ProductionConfigs
 * under the program directory. Listing, validation and template import all go through
 * LoadConfigurationAsync and SaveConfigurationAsync, which turn exceptions into null or false, so
 * callers check return values instead of catching. Validation checks here that the file exists and
 * parses, then hands the value checks to the injected converter. Importing a template over an
 * existing file first copies that file to a timestamped .bak beside it.
 */
using NordaRen.Common.Models;
using System.IO;
using System.Text.Json;

namespace NordaRen.Services
{
    /// <summary>
    /// 生产配置文件管理
    /// 默认目录为程序目录下的 Config/ProductionConfigs
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly IConfigurationConverter _configurationConverter;

        public ConfigurationManager(IConfigurationConverter configurationConverter)
        {
            _configurationConverter = configurationConverter;
        }

        /// <summary>
        /// 列出默认目录下的 *.json 配置文件，配置名称取自文件内容，读取失败时用文件名
        /// </summary>
        public async Task<List<ConfigurationFileInfo>> GetAvailableConfigurationsAsync()
        {
            var files = new List<ConfigurationFileInfo>();
            foreach (var path in Directory.GetFiles(GetDefaultConfigDirectory(), "*.json"))
            {
                // A file that fails to load is still listed, and only its name falls back:
                // Line_A.json with bad JSON is listed as Line_A.
                var config = await LoadConfigurationAsync(path);
                files.Add(new ConfigurationFileInfo
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    ConfigurationName = config?.ConfigurationName ?? Path.GetFileNameWithoutExtension(path),
                    LastModified = File.GetLastWriteTime(path)
                });
            }
            return files;
        }

        public async Task<bool> SaveConfigurationAsync(ProductionConfig config, string filePath)
        {
            try
            {
                // The target folder is created first so that saving to a new path works; a
                // relative path is resolved against the current directory.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
                await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(config, JsonOptions));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 加载配置，失败时返回null
        /// </summary>
        public async Task<ProductionConfig> LoadConfigurationAsync(string filePath)
        {
            try
            {
                // Deserialize also returns null for a file that holds just null, and callers
                // handle that the same as a failed load.
                return JsonSerializer.Deserialize<ProductionConfig>(await File.ReadAllTextAsync(filePath), JsonOptions);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 验证配置文件：文件是否存在、JSON能否解析，再由转换器验证各项取值
        /// </summary>
        public async Task<ConfigValidationResult> ValidateConfigurationFileAsync(string filePath)
        {
            if (!File.Exists(filePath))
            {
                // Missing files and unparsable files get separate messages, so the message shows
                // which check failed.
                return new ConfigValidationResult { ErrorMessages = { $"配置文件不存在: {filePath}" } };
            }
            var config = await LoadConfigurationAsync(filePath);
            if (config == null)
            {
                return new ConfigValidationResult { ErrorMessages = { $"配置文件格式无效: {filePath}" } };
            }
            return _configurationConverter.ValidateConfig(config);
        }

        /// <summary>
        /// 以模板名称写入默认配置，目标文件已存在时先备份
        /// </summary>
        public async Task<bool> ImportTemplateAsync(string templateName, string targetPath)
        {
            try
            {
                // If the backup throws, the catch below returns false before the template is
                // written, so an existing file is never overwritten without a copy.
                if (File.Exists(targetPath))
                {
                    await CreateBackupAsync(targetPath);
                }
                // The template is a default ProductionConfig with only its name set.
                return await SaveConfigurationAsync(new ProductionConfig { ConfigurationName = templateName }, targetPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 默认配置目录，不存在时创建
        /// </summary>
        public string GetDefaultConfigDirectory()
        {
            // This runs each time a path is needed, so a deleted folder is made again;
            // CreateDirectory does nothing if the folder already exists.
            return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "ProductionConfigs")).FullName;
        }

        /// <summary>
        /// 在原文件旁复制为 名称_yyyyMMdd_HHmmss.bak，返回备份路径
        /// </summary>
        public async Task<string> CreateBackupAsync(string configFilePath)
        {
            // The timestamp has one-second resolution: Line_A.json backed up at 14:03:05 becomes
            // Line_A_<date>_140305.bak, and a second backup in the same second writes over the
            // first.
            string backupPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFilePath))!,
                $"{Path.GetFileNameWithoutExtension(configFilePath)}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
            await File.WriteAllBytesAsync(backupPath, await File.ReadAllBytesAsync(configFilePath));
            return backupPath;
        }
    }
}
