namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    public partial class FormDataHandler
    {
        /// <summary>
        /// The application server's base URL, ending in "/", that relative picture paths hang off;
        /// the host gives it with the session's Context.
        /// </summary>
        private string GetRequstUrl()
        {
            string url = Context.ServerUrl ?? "";
            return url.EndsWith("/") ? url : url + "/";
        }
    }
}
