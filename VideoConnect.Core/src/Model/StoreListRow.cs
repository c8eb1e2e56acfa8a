namespace VideoConnect.Core.Model
{
    public enum StoreListRowKind
    {
        /// <summary>A group header.</summary>
        Group,

        /// <summary>A store.</summary>
        Store,
    }

    /// <summary>
    /// One row of <see cref="StoreListLayout.Build"/>: a group header or a store.
    /// </summary>
    public sealed class StoreListRow
    {
        public StoreListRow(StoreListRowKind kind, StoreConfig store, StoreGroup group,
            bool indented, bool collapsed, int shown, int total)
        {
            Kind = kind;
            Store = store;
            Group = group;
            Indented = indented;
            Collapsed = collapsed;
            Shown = shown;
            Total = total;
        }

        public StoreListRowKind Kind { get; }

        /// <summary>Null on a header row.</summary>
        public StoreConfig Store { get; }

        /// <summary>
        /// The header's group, or the group a store row sits in; null for an ungrouped store.
        /// </summary>
        public StoreGroup Group { get; }

        /// <summary>True for a store shown inside a group.</summary>
        public bool Indented { get; }

        /// <summary>True for a header whose stores are hidden.</summary>
        public bool Collapsed { get; }

        /// <summary>On a header: how many of the group's stores the search leaves.</summary>
        public int Shown { get; }

        /// <summary>On a header: how many stores the group holds.</summary>
        public int Total { get; }
    }
}
