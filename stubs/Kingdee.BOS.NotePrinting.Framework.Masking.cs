// Stand-in for the host platform's field masking (Kingdee.BOS.NotePrinting.Framework.Masking). Not the host's code.
using System;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.BOS.NotePrinting.Framework.Masking
{
    public class MkHelper
    {
        public bool IsNeedMk(Field field) => field != null && !string.IsNullOrEmpty(field.CvpMkTypeId);

        /// <summary>
        /// Masks the middle of the value with '*': mask type "Phone" keeps the first three and last
        /// four characters, "Name" the first one, any other type the first and last quarter.
        /// </summary>
        public object GetMkValue(Context ctx, object arg, string value, string mkTypeId)
        {
            if (string.IsNullOrEmpty(value)) return value;
            int head, tail;
            switch ((mkTypeId ?? "").ToLowerInvariant())
            {
                case "phone":
                    head = 3;
                    tail = 4;
                    break;
                case "name":
                    head = 1;
                    tail = 0;
                    break;
                default:
                    head = tail = value.Length / 4;
                    break;
            }
            if (head + tail >= value.Length)
            {
                head = Math.Min(head, value.Length - 1);
                tail = 0;
            }
            return value.Substring(0, head) + new string('*', value.Length - head - tail) + value.Substring(value.Length - tail);
        }
    }
}
