namespace NordaRen.Common
{
    /// <summary>
    /// 服务初始化接口
    /// </summary>
    interface IinitialService
    {
        /// <summary>
        /// 初始化服务
        /// </summary>
        void Initial();
    }
}
