// Stand-in for the host platform's utilities (Kingdee.BOS.Util): conversions, binary copies, an
// in-memory cache and paths under the temp folder. Not the host's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Kingdee.BOS.NotePrinting.Ctrl.ExtCommon.DigitalStyle;

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Text as stored by the database: null becomes empty, surrounding blanks go.</summary>
        public static string FixedOrcalXMLString(string s) => (s ?? "").Trim();

        public static bool IsEmpty(string s) => string.IsNullOrEmpty(s);

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this object value) =>
            value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString());

        public static string Object2String(this object value) => value == null || value == DBNull.Value ? null : value.ToString();

        public static int Object2Int(this object value, int defaultValue = 0)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            if (value is IConvertible && !(value is string))
            {
                try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception) { return defaultValue; }
            }
            return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? (int)d : defaultValue;
        }

        public static bool Object2Bool(object value, bool defaultValue = false)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            if (value is bool b) return b;
            var text = value.ToString().Trim();
            if (bool.TryParse(text, out b)) return b;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d != 0;
            return defaultValue;
        }

        public static string GetString(this object value) => value == null || value == DBNull.Value ? "" : value.ToString();

        public static object GetObject(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return null;
            using (var stream = new MemoryStream(buffer))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        public static byte[] GetObjectSream(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static object CreateCopy(object value) => value == null ? null : GetObject(GetObjectSream(value));
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(this IEnumerable<T> list) => list == null || !list.Any();

        public static string JoinEx(IEnumerable<string> values, string separator, bool skipEmpty) =>
            string.Join(separator, values.Where(v => !skipEmpty || !string.IsNullOrEmpty(v)));
    }

    public static class RecursionLimitUtils
    {
        /// <summary>Counts one level deeper; past maxDepth it throws.</summary>
        public static void Run(ref int depth, int maxDepth, string name, string message = null)
        {
            depth++;
            if (depth > maxDepth)
            {
                throw new InvalidOperationException(message ?? string.Format("{0}: recursion deeper than {1}.", name, maxDepth));
            }
        }
    }

    public static class CacheUtil
    {
        private static readonly ConcurrentDictionary<string, object> Cache = new ConcurrentDictionary<string, object>();

        private static string Key(string areaKey, string appKey, string key) => areaKey + "\u0001" + appKey + "\u0001" + key;

        public static object GetCache(string areaKey, string appKey, string key) =>
            Cache.TryGetValue(Key(areaKey, appKey, key), out var value) ? value : null;

        public static void SetCache(string areaKey, string appKey, string key, object value) => Cache[Key(areaKey, appKey, key)] = value;

        public static void ClearCache(string areaKey, string appKey, string key) => Cache.TryRemove(Key(areaKey, appKey, key), out _);
    }

    public static class PathUtils
    {
        /// <summary>The host's web folder is a folder under the temp directory here.</summary>
        public static string GetPhysicalPath(string folder, string fileName = null)
        {
            var root = Path.Combine(Path.GetTempPath(), "ExcelPrintHost");
            var path = Path.Combine(root, (folder ?? "").Replace('\\', Path.DirectorySeparatorChar));
            return fileName == null ? path : Path.Combine(path, fileName);
        }
    }

    public static class RegexUtil
    {
        public static string RemoveControlChars(string s) => s == null ? null : Regex.Replace(s, @"[\x00-\x1F\x7F]", "");
    }

    public static class FormatTranslateUtil
    {
        /// <summary>The number in Resource written in the digit style named by Type.</summary>
        public static object Translate(Kingdee.BOS.NumFormatTran.FormatTranslate ft) =>
            new LanguageCondition(ft.Type).translate2(ft.Resource);
    }

    public static class DynamicObjectUtils
    {
        public static bool Contains(Kingdee.BOS.Orm.DataEntity.DynamicObject obj, string propertyName) =>
            obj != null && obj.DynamicObjectType.Properties.ContainsKey(propertyName);
    }
}
