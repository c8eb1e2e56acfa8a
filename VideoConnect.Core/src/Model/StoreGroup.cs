/*
 * A named store group; stores point to it through its Id.
 */
using System;

namespace VideoConnect.Core.Model
{
    /// <summary>Группа магазинов в списке.</summary>
    public sealed class StoreGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
