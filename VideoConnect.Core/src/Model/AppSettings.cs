using System.Collections.Generic;
using VideoConnect.Core.Security;

namespace VideoConnect.Core.Model
{
    /// <summary>
    /// Настройки программы из <c>settings.json</c>: магазины, группы и пароль администратора.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Stores in the order they were added; the shown order comes from
        /// <see cref="StoreListLayout.Ordered"/>. Never null after loading.
        /// </summary>
        public List<StoreConfig> Stores { get; set; } = new List<StoreConfig>();

        /// <summary>Groups from top to bottom. Never null after loading.</summary>
        public List<StoreGroup> Groups { get; set; } = new List<StoreGroup>();

        /// <summary>Null until the administrator sets a password.</summary>
        public PasswordHash AdminPassword { get; set; }
    }
}
