using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common.Models;
using System.Collections.Generic;

namespace NordaRen.Services
{
    /// <summary>
    /// Configuration converter interface for bidirectional conversion between UI config and register values
    /// </summary>
    public interface IConfigurationConverter
    {
        /// <summary>
        /// Converts UI ProductionConfig to register address/value pairs
        /// </summary>
        /// <param name="productionConfig">UI configuration object</param>
        /// <returns>Dictionary of register address to 16-bit value</returns>
        Dictionary<byte, ushort> ConvertToRegisterConfig(ProductionConfig productionConfig);

        /// <summary>
        /// Converts register address/value pairs back to UI ProductionConfig
        /// </summary>
        /// <param name="registerConfig">Dictionary of register address to 16-bit value</param>
        /// <returns>UI configuration object</returns>
        ProductionConfig ConvertFromRegisterConfig(Dictionary<byte, ushort> registerConfig);

        /// <summary>
        /// Validates whether the configuration is valid
        /// </summary>
        /// <param name="productionConfig">Configuration to validate</param>
        /// <returns>Validation result</returns>
        ConfigValidationResult ValidateConfig(ProductionConfig productionConfig);

        /// <summary>
        /// Compares two configurations and returns differences
        /// </summary>
        /// <param name="config1">Configuration 1</param>
        /// <param name="config2">Configuration 2</param>
        /// <returns>Comparison result</returns>
        ConfigComparisonResult CompareConfigs(ProductionConfig config1, ProductionConfig config2);

        /// <summary>
        /// Gets display information for configuration
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <returns>List of configuration display items</returns>
        List<ConfigDisplayItem> GetConfigDisplayItems(ProductionConfig config);
    }
}
