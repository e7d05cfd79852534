// Small working replacement of the Jotunn members the plugin calls (managers, entities, configs).
// Not Jotunn itself.
namespace Jotunn
{
    public partial class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    public static partial class Logger { }
}
namespace Jotunn.Managers
{
    public partial class LocalizationManager { }
    public partial class GUIManager { }
    public partial class PrefabManager { }
    public partial class ItemManager { }
}
namespace Jotunn.Entities
{
    public partial class CustomItem { }
    public partial class CustomLocalization { }
}
namespace Jotunn.Configs
{
    public partial class ItemConfig { }
    public partial class RequirementConfig { }
}
namespace Jotunn.Utils { public static partial class AssetUtils { } }

/// <summary>The attributes ConfigurationManager reads off a ConfigDescription's tags.</summary>
public sealed partial class ConfigurationManagerAttributes { }
