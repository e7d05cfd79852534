// Small working replacement of the Jotunn members the plugin calls: its id, logger, translations,
// image loading and the ConfigurationManager attributes. Not Jotunn itself.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn
{
    public partial class Main { public const string ModGuid = "com.jotunn.jotunn"; }

    public static partial class Logger
    {
        private static readonly ManualLogSource _source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogWarning(object data) => _source.LogWarning(data);
    }
}

namespace Jotunn.Managers
{
    /// <summary>Jotunn's admin flag for the local player, which a server sends to its clients; the host sets it.</summary>
    public partial class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public bool PlayerIsAdmin { get; set; }
    }

    public partial class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly Dictionary<Assembly, Entities.CustomLocalization> _byMod = new Dictionary<Assembly, Entities.CustomLocalization>();
        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        /// <summary>The calling mod's own localization (one per mod assembly).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Entities.CustomLocalization GetLocalization()
        {
            var mod = Assembly.GetCallingAssembly();
            if (!_byMod.TryGetValue(mod, out var localization)) _byMod[mod] = localization = new Entities.CustomLocalization();
            return localization;
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A mod's translations. The stand-in game runs in English, so English translations go
    /// straight into the game's Localization (tokens without their leading '$'); other languages
    /// have no game language to reach and are dropped.</summary>
    public partial class CustomLocalization
    {
        public void AddTranslation(string language, string token, string translation)
        {
            if (language == "English" && !string.IsNullOrEmpty(token))
                Localization.instance.AddWord(token.TrimStart('$'), translation);
        }

        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            foreach (var pair in tokenValue) AddTranslation(language, pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Utils
{
    public static partial class AssetUtils
    {
        /// <summary>Decodes image file bytes (PNG/JPG) into a texture; null when they don't decode.</summary>
        public static Texture2D LoadImage(byte[] data)
        {
            var texture = new Texture2D(2, 2);
            return data != null && texture.LoadImage(data) ? texture : null;
        }
    }
}

/// <summary>The attributes ConfigurationManager reads off a ConfigDescription's tags.</summary>
public sealed partial class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change it; a server's value rules on its clients.</summary>
    public bool? IsAdminOnly;
    public int? Order;
}
