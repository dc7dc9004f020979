/*
 * Parses loosely formatted version strings and orders them, ranking unparseable input lowest.
 */
using System;
using System.Linq;

namespace EasyBluetooth.Services.Updates
{
    internal static class VersionHelpers
    {
        /// <summary>把诸如 "2.0.25-cloudflare+build" 的字符串解析成可比较的 System.Version。</summary>
        public static Version? TryParseVersion(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            var s = input.Trim();
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            // 只取数字与点的开头部分（遇到后面有 "-" 或 "+" 等就截断）
            var head = new string(s.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            if (string.IsNullOrWhiteSpace(head)) return null;
            return Version.TryParse(head, out var v) ? v : null;
        }

        public static int CompareVersions(string? a, string? b)
        {
            var va = a is null ? null : TryParseVersion(a);
            var vb = b is null ? null : TryParseVersion(b);
            // Null or unparseable values rank below any valid version and equal each other; e.g.
            // ("abc", "1.0") gives -1.
            if (va is null && vb is null) return 0;
            if (va is null) return -1;
            if (vb is null) return 1;
            return va.CompareTo(vb);
        }
    }
}
