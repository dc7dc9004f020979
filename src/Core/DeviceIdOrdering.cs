/*
 * Keeps ordered lists of device ids. Every helper normalises its inputs through NormalizeIds, so
 * results never hold blank entries or ids that differ only by case. On top of that, the helpers
 * can append newly seen ids, rearrange a visible subset within the existing slots, or collapse
 * legacy keys into one primary key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    /// <summary>
    /// 设备顺序组合服务
    /// 职责：
    ///   - 对 ID 列表进行拼接（去重、有效性过滤）
    ///   - 将一批 ID 重新插入到现有顺序中
    /// </summary>
    internal static class DeviceIdOrdering
    {
        /// <summary>将任意 ID 序列规范化为不含重复/空白项的有序数组</summary>
        internal static string[] NormalizeIds(IEnumerable<string>? deviceIds)
        {
            // Null input yields an empty array rather than throwing.
            if (deviceIds is null) return System.Array.Empty<string>();

            // Distinct keeps the first occurrence, so [" A", "a", "", "B"] becomes ["A", "B"].
            return deviceIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>将 discoveredIds 中不在 currentOrder 里的项追加到末尾，然后规范化</summary>
        internal static string[] AppendMissingIds(
            IEnumerable<string> currentOrder,
            IEnumerable<string>? discoveredIds)
        {
            var composed = NormalizeIds(currentOrder).ToList();
            var discovered = NormalizeIds(discoveredIds);

            foreach (var id in discovered)
            {
                // The case-insensitive match keeps the casing already in currentOrder.
                if (!composed.Any(item => string.Equals(item, id, System.StringComparison.OrdinalIgnoreCase)))
                    composed.Add(id);
            }

            return composed.ToArray();
        }

        /// <summary>
        /// 将 visibleOrder 中的 ID 按其在当前顺序中的槽位重新放置。
        /// </summary>
        internal static string[] ReorderVisibleIds(
            IEnumerable<string> currentOrder,
            IEnumerable<string>? visibleOrder)
        {
            var visible = NormalizeIds(visibleOrder);
            // With nothing visible, the current order is returned only normalised.
            if (visible.Length == 0) return NormalizeIds(currentOrder);

            // Visible ids missing from the current order are appended first, so each visible id
            // owns exactly one slot.
            var composed = AppendMissingIds(currentOrder, visible).ToList();
            var visibleSet = visible.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            var visibleIndexes = composed
                .Select((id, index) => new { id, index })
                .Where(item => visibleSet.Contains(item.id))
                .Select(item => item.index)
                .ToArray();

            // Visible ids fill the slots in visible order while hidden ids stay put. For example,
            // current [A,B,C,D] with visible [C,A] gives slots 0 and 2 and the result [C,B,A,D].
            for (var i = 0; i < visibleIndexes.Length; i++)
                composed[visibleIndexes[i]] = visible[i];

            return composed.ToArray();
        }

        /// <summary>
        /// 将 legacyKeys 中的所有键替换为 primaryKey。
        /// </summary>
        internal static string[] ReplaceLegacyKey(
            IEnumerable<string> currentOrder,
            string? primaryKey,
            IEnumerable<string>? legacyKeys)
        {
            var composed = NormalizeIds(currentOrder);
            if (string.IsNullOrWhiteSpace(primaryKey)) return composed;

            var trimmedPrimary = primaryKey.Trim();
            var legacySet = NormalizeIds(legacyKeys).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            if (legacySet.Count == 0) return composed;

            // Normalising after substitution collapses duplicates at their first position, so
            // [old,X,new] with legacy old and primary new becomes [new,X].
            return NormalizeIds(composed.Select(id => legacySet.Contains(id) ? trimmedPrimary : id));
        }
    }
}
