namespace NordaRen.Common
{
    /// <summary>
    /// 依赖注入配置服务
    /// </summary>
    interface IConfigureService
    {
        /// <summary>
        /// 配置服务
        /// </summary>
        void Configure();
    }
}
