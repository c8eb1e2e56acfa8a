using System;
using System.Collections.Generic;

namespace VideoConnect.Core.Model
{
    /// <summary>
    /// The flat layout the store list displays. Pure data with no WinForms, so the grouping
    /// rules are testable without opening a form.
    /// </summary>
    public static class StoreListLayout
    {
        /// <summary>
        /// The rows to display. A collapsed group shows only its header, except while a
        /// search is active.
        /// </summary>
        public static IReadOnlyList<StoreListRow> Build(
            AppSettings settings, ISet<Guid> collapsed, string query)
        {
            // Every row below is filtered against this one normalized query; an empty or blank
            // query matches every name.
            var normalizedQuery = StoreSearch.Normalize(query);
            var searching = normalizedQuery.Length > 0;
            var storesByGroup = new List<List<StoreConfig>>();
            // Split adds one list per entry of settings.Groups in the same order, so
            // storesByGroup[i] belongs to settings.Groups[i] below.
            var ungrouped = Split(settings, storesByGroup);
            var rows = new List<StoreListRow>();

            // Ungrouped stores come first and get no header row.
            foreach (var store in ungrouped)
            {
                if (StoreSearch.Matches(store.Name, normalizedQuery))
                {
                    rows.Add(new StoreListRow(StoreListRowKind.Store, store, null, false, false, 0, 0));
                }
            }

            for (var i = 0; i < settings.Groups.Count; i++)
            {
                var group = settings.Groups[i];
                var stores = storesByGroup[i];
                // A group whose name matches keeps all of its stores. Otherwise only the
                // matching stores remain.
                var shown = !searching || StoreSearch.Matches(group.Name, normalizedQuery)
                    ? stores
                    : stores.FindAll(s => StoreSearch.Matches(s.Name, normalizedQuery));

                // A group with nothing to show gets no header either, so an empty group is hidden
                // even without a search.
                if (shown.Count == 0)
                {
                    continue;
                }

                // During a search, collapse is ignored so that matches inside a collapsed group
                // stay visible. A null set means nothing is collapsed.
                var collapsedNow = !searching && collapsed != null && collapsed.Contains(group.Id);
                // Shown and Total feed HeaderText: 2 matches in a group of 5 give "(2 из 5)".
                rows.Add(new StoreListRow(StoreListRowKind.Group, null, group, false, collapsedNow,
                    shown.Count, stores.Count));
                if (collapsedNow)
                {
                    continue;
                }

                foreach (var store in shown)
                {
                    rows.Add(new StoreListRow(StoreListRowKind.Store, store, group, true, false, 0, 0));
                }
            }

            return rows;
        }

        /// <summary>
        /// The stores in the order they are grouped: the ungrouped ones first, then each
        /// group in turn.
        /// </summary>
        public static IReadOnlyList<StoreConfig> Ordered(AppSettings settings)
        {
            var storesByGroup = new List<List<StoreConfig>>();
            var ordered = Split(settings, storesByGroup);
            foreach (var stores in storesByGroup)
            {
                ordered.AddRange(stores);
            }

            return ordered;
        }

        public static StoreGroup GroupOf(AppSettings settings, StoreConfig store)
        {
            // Also null when the id names no existing group, the same case Split treats as
            // ungrouped.
            return store.GroupId == null
                ? null
                : settings.Groups.Find(g => g.Id == store.GroupId.Value);
        }

        /// <summary>
        /// Counts the stores. "4 из 9" appears only when fewer stores are shown than the
        /// group holds; otherwise just the total is given.
        /// </summary>
        public static string HeaderText(StoreListRow row)
        {
            var arrow = row.Collapsed ? "▸ " : "▾ ";
            var count = row.Shown < row.Total
                ? row.Shown + " из " + row.Total
                : row.Total.ToString();
            return arrow + row.Group.Name + " (" + count + ")";
        }

        private static List<StoreConfig> Split(AppSettings settings, List<List<StoreConfig>> storesByGroup)
        {
            var index = new Dictionary<Guid, int>();
            for (var i = 0; i < settings.Groups.Count; i++)
            {
                storesByGroup.Add(new List<StoreConfig>());
                // With duplicate group ids, stores go to the first such group; the later ones keep
                // an empty list and so never appear.
                if (!index.ContainsKey(settings.Groups[i].Id))
                {
                    index.Add(settings.Groups[i].Id, i);
                }
            }

            var ungrouped = new List<StoreConfig>();
            foreach (var store in settings.Stores)
            {
                int i;
                // A store with no GroupId, or with one that names no group, counts as ungrouped.
                if (store.GroupId != null && index.TryGetValue(store.GroupId.Value, out i))
                {
                    storesByGroup[i].Add(store);
                }
                else
                {
                    ungrouped.Add(store);
                }
            }

            return ungrouped;
        }
    }
}
