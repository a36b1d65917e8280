namespace NordaRen.RegionManager
{
    /// <summary>
    /// 区域名称
    /// </summary>
    public static class PrismManager
    {
        /// <summary>
        /// 主窗口页面区域
        /// </summary>
        public const string MainViewRegionName = "MainViewRegion";
        /// <summary>
        /// 平面选择说明区域
        /// </summary>
        public const string SelectPlaneRegionName = "SelectPlaneRegion";
        /// <summary>
        /// 在轴/离轴说明区域
        /// </summary>
        public const string SelectOnOffAxisRegionName = "SelectOnOffAxisRegion";
    }
}
