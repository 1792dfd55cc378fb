using System.Security.Cryptography;
using System.Text;

namespace Kingdee.BOS.ExcelPrint.Core.Publics
{
    public static class ByteArrayExtend
    {
        /// <summary>
        /// The MD5 of the bytes as 32 lower-case hex digits, so identical images get the same key.
        /// </summary>
        public static string ToMD5String(this byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(bytes))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
