namespace NordaRen.Common.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// 配置对比结果
    /// 用于导入配置后自动校验与芯片实际配置的差异
    /// </summary>
    public class ConfigComparisonResult
    {
        /// <summary>
        /// 配置对比项列表
        /// </summary>
        public List<ConfigComparisonItem> ComparisonItems { get; set; } = new();

        /// <summary>
        /// 是否所有配置均已匹配
        /// </summary>
        public bool IsMatch { get; set; }

        /// <summary>
        /// 不匹配项数量
        /// </summary>
        public int MismatchCount { get; set; }

        /// <summary>
        /// 对比结果摘要
        /// </summary>
        public string Summary { get; set; }
    }

    /// <summary>
    /// 单项配置对比
    /// </summary>
    public class ConfigComparisonItem
    {
        /// <summary>
        /// 配置项名称
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// 导入的配置值
        /// </summary>
        public string ImportedValue { get; set; }

        /// <summary>
        /// 芯片实际值
        /// </summary>
        public string ChipValue { get; set; }

        /// <summary>
        /// 是否匹配
        /// </summary>
        public bool IsMatch { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Note { get; set; }
    }
}
