using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using YamlDotNet.Serialization;

namespace Belriro.Common.Managers;

/// <summary>
/// Starts the shared managers a plugin uses: its translations and the localizer that reports them
/// ready at the main menu.
/// </summary>
public static class Initializer
{
    /// <summary>
    /// Loads each translation file embedded in the plugin into its localization. A file is a
    /// resource named <c>*.Translations.&lt;Language&gt;.yml</c> of plain <c>token: text</c> lines,
    /// each token written without its leading $.
    /// </summary>
    public static void LoadManagers(CustomLocalization localization)
    {
        Assembly assembly = typeof(Initializer).Assembly;
        IDeserializer deserializer = new DeserializerBuilder().Build();
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            if (!resource.Contains(".Translations.") || !resource.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))
                continue;

            string name = Path.GetFileNameWithoutExtension(resource);
            string language = name.Substring(name.LastIndexOf('.') + 1);
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            localization.AddTranslation(language, deserializer.Deserialize<Dictionary<string, string>>(reader));
        }

        LocalizationManager.Localizer.Init();
    }
}
