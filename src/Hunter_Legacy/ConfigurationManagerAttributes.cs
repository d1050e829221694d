using System;
using BepInEx.Configuration;

namespace Hunter_Legacy
{
    /// <summary>
    /// Read by ConfigurationManager from an entry's Tags by field name, so the names stay exact.
    /// A field left null means "use the manager's default".
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string? DispName;
        public bool? HideSettingName;
        public bool? HideDefaultButton;
        public Action<ConfigEntryBase>? CustomDrawer;
    }
}
