namespace NordaRen.Common.Models
{
    /// <summary>
    /// 配置显示项
    /// </summary>
    public class ConfigDisplayItem
    {
        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 数值
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }
    }
}
