/*
 * A bindable row that pairs an imported configuration value with the value read from the chip,
 * plus a unit and a three-state match flag. Each setter goes through Prism's SetProperty, which
 * raises PropertyChanged only when the new value differs.
 */
using Prism.Mvvm;

namespace NordaRen.Common.Models
{
    /// <summary>
    /// 配置对比表项
    /// </summary>
    public class ConfigComparisonTableItem : BindableBase
    {
        private string _configName;
        private string _importedValue;
        private string _chipValue;
        private string _unit;
        /// <summary>
        /// True or false once a comparison is decided; null while there is no verdict.
        /// </summary>
        private bool? _isMatch;

        /// <summary>
        /// 配置名称
        /// </summary>
        public string ConfigName
        {
            get => _configName;
            set => SetProperty(ref _configName, value);
        }

        /// <summary>
        /// 导入值
        /// </summary>
        public string ImportedValue
        {
            get => _importedValue;
            set => SetProperty(ref _importedValue, value);
        }

        /// <summary>
        /// 芯片值
        /// </summary>
        public string ChipValue
        {
            get => _chipValue;
            set => SetProperty(ref _chipValue, value);
        }

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        /// <summary>
        /// 是否匹配：true=绿色对勾，false=红色叉号，null=未知
        /// </summary>
        public bool? IsMatch
        {
            get => _isMatch;
            set => SetProperty(ref _isMatch, value);
        }
    }
}
