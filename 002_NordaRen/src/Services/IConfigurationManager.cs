using NordaRen.Common.Models;
using NordaRen.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaRen.Services
{
    /// <summary>
    /// Service interface for managing configuration operations
    /// </summary>
    public interface IConfigurationManager
    {
        /// <summary>
        /// Gets list of available configuration files in the configs directory
        /// </summary>
        /// <returns>List of configuration file information</returns>
        Task<List<ConfigurationFileInfo>> GetAvailableConfigurationsAsync();

        /// <summary>
        /// Saves configuration to a file
        /// </summary>
        /// <param name="config">Configuration to save</param>
        /// <param name="filePath">Target file path</param>
        /// <returns>Whether the save was successful</returns>
        Task<bool> SaveConfigurationAsync(ProductionConfig config, string filePath);

        /// <summary>
        /// Loads configuration from a file
        /// </summary>
        /// <param name="filePath">Source file path</param>
        /// <returns>Loaded configuration or null if failed</returns>
        Task<ProductionConfig> LoadConfigurationAsync(string filePath);

        /// <summary>
        /// Validates a configuration file
        /// </summary>
        /// <param name="filePath">File path to validate</param>
        /// <returns>Validation result</returns>
        Task<ConfigValidationResult> ValidateConfigurationFileAsync(string filePath);

        /// <summary>
        /// Imports configuration from a template
        /// </summary>
        /// <param name="templateName">Template name</param>
        /// <param name="targetPath">Target path to save imported configuration</param>
        /// <returns>Whether the import was successful</returns>
        Task<bool> ImportTemplateAsync(string templateName, string targetPath);

        /// <summary>
        /// Gets the default configuration directory path
        /// </summary>
        /// <returns>Configuration directory path</returns>
        string GetDefaultConfigDirectory();

        /// <summary>
        /// Creates a backup of a configuration file
        /// </summary>
        /// <param name="configFilePath">Configuration file path</param>
        /// <returns>Backup file path</returns>
        Task<string> CreateBackupAsync(string configFilePath);
    }
}
