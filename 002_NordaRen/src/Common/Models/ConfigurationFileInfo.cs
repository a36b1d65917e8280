namespace NordaRen.Common.Models
{
    /// <summary>
    /// 配置文件信息
    /// </summary>
    public class ConfigurationFileInfo
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 配置名称
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        public DateTime LastModified { get; set; }
    }
}
