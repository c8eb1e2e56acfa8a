using System;

namespace VideoConnect.Core.Model
{
    /// <summary>
    /// Перемещение магазинов и смена их группы. Часть списка — это группа магазина или магазины
    /// без группы; магазин двигается только внутри своей части, как их показывает
    /// StoreListLayout.Ordered.
    /// </summary>
    public static class StoreGroupEditing
    {
        /// <summary>True when the store has a neighbour in its part in the direction of delta.</summary>
        public static bool CanMoveWithinPart(AppSettings settings, StoreConfig store, int delta)
        {
            return NeighbourInPart(settings, store, delta) >= 0;
        }

        /// <summary>
        /// Swaps the store with its neighbour in the same part. Within a part the shown order is
        /// the order in Stores, so the swap is done there; stores of other parts in between stay.
        /// </summary>
        /// <returns>False when there is no such neighbour and nothing moved.</returns>
        public static bool MoveWithinPart(AppSettings settings, StoreConfig store, int delta)
        {
            int neighbour = NeighbourInPart(settings, store, delta);
            if (neighbour < 0) return false;

            int index = settings.Stores.IndexOf(store);
            settings.Stores[index] = settings.Stores[neighbour];
            settings.Stores[neighbour] = store;
            return true;
        }

        /// <summary>
        /// Puts the store into the group (null: no group). The store goes to the end of Stores,
        /// so it is shown last in its new part.
        /// </summary>
        public static void SetGroup(AppSettings settings, StoreConfig store, Guid? groupId)
        {
            store.GroupId = groupId;
            if (settings.Stores.Remove(store)) settings.Stores.Add(store);
        }

        /// <summary>The index in Stores of the next store of the same part in that direction, or -1.</summary>
        private static int NeighbourInPart(AppSettings settings, StoreConfig store, int delta)
        {
            int index = settings.Stores.IndexOf(store);
            if (index < 0 || delta == 0) return -1;

            // Parts are compared through GroupOf, so an id naming no group counts as no group,
            // the same as in the shown list.
            StoreGroup part = StoreListLayout.GroupOf(settings, store);
            int step = Math.Sign(delta);
            for (int i = index + step; i >= 0 && i < settings.Stores.Count; i += step)
            {
                if (StoreListLayout.GroupOf(settings, settings.Stores[i]) == part) return i;
            }

            return -1;
        }
    }
}
