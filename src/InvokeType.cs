namespace Kingdee.BOS.ExcelPrint.Core
{
    /// <summary>
    /// Tells whether a run may send requests to the client.
    /// </summary>
    public enum InvokeType
    {
        /// <summary>
        /// 客户端调用的项目才会发出客户端的请求。
        /// </summary>
        Client,
        /// <summary>
        /// 服务端调用的项目执行的流程，不会发出对客户端的请求。
        /// </summary>
        Server,
    }
}
