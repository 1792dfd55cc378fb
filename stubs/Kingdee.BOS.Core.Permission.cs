// Stand-in for the host platform's permission types (Kingdee.BOS.Core.Permission). Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Core.Permission
{
    public class BusinessObject
    {
        public string Id { get; set; }
        public string pkId { get; set; }
        public bool PermissionControl { get; set; }
        public string SubSystemId { get; set; }
    }

    /// <summary>The fields one organisation may see: all but the denied ones.</summary>
    [Serializable]
    public class FieldAuthResult
    {
        private readonly HashSet<string> _denied;

        public FieldAuthResult(OrganizationInfo org, IEnumerable<string> deniedFieldKeys)
        {
            Org = org;
            _denied = new HashSet<string>(deniedFieldKeys, StringComparer.OrdinalIgnoreCase);
        }

        public OrganizationInfo Org { get; private set; }

        public bool FieldAllow(string fieldKey) => !_denied.Contains(fieldKey);

        /// <summary>Allowed only when no result denies the field.</summary>
        public static bool FieldIsAllowAndDenyFirst(List<FieldAuthResult> results, string fieldKey) =>
            results != null && results.Count > 0 && results.All(r => r.FieldAllow(fieldKey));
    }

    public enum FieldInv
    {
        VisInv
    }

    public static class Utils
    {
        /// <summary>Organisation filtering is on for forms under permission control that name an org field.</summary>
        public static bool IsUseOrgFilter(ref string orgFieldKey, BusinessInfo info)
        {
            orgFieldKey = GetOrgFieldKey(info);
            return info.GetForm().SupportPermissionControl && !string.IsNullOrEmpty(orgFieldKey);
        }

        public static string GetOrgFieldKey(BusinessInfo info) => info.MainOrgFieldKey;
    }
}
