namespace NordaRen.Common.Models
{
    /// <summary>
    /// GALMEZO5701芯片筛选阈值配置
    /// </summary>
    public class GALMEZO5701ScreeningConfig
    {
        /// <summary>
        /// 增益最小阈值
        /// </summary>
        public double GainMin { get; set; }

        /// <summary>
        /// 增益最大阈值
        /// </summary>
        public double GainMax { get; set; }

        /// <summary>
        /// 偏移最小阈值
        /// </summary>
        public double OffsetMin { get; set; }

        /// <summary>
        /// 偏移最大阈值
        /// </summary>
        public double OffsetMax { get; set; }

        /// <summary>
        /// 平面场最小阈值
        /// </summary>
        public double PlaneFieldMin { get; set; }

        /// <summary>
        /// 平面场最大阈值
        /// </summary>
        public double PlaneFieldMax { get; set; }
    }
}
