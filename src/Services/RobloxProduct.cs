namespace Branetor.Services;

/// <summary>
/// What Installer needs to know about one of Roblox's programs: where its versions go, its main exe,
/// and the folder each of its deployment packages unpacks into ("" is the version folder itself).
/// </summary>
public sealed class RobloxProduct
{
    public string FolderName { get; }
    public string Exe { get; }
    /// <summary>Name of the version's binary type on Roblox's client-version service.</summary>
    public string BinaryType { get; }
    public IReadOnlyDictionary<string, string> Packages { get; }

    private RobloxProduct(string folderName, string exe, string binaryType, IReadOnlyDictionary<string, string> packages)
    {
        FolderName = folderName;
        Exe = exe;
        BinaryType = binaryType;
        Packages = packages;
    }

    private static readonly Dictionary<string, string> Shared = new(StringComparer.OrdinalIgnoreCase)
    {
        ["redist.zip"] = "",
        ["shaders.zip"] = "shaders",
        ["ssl.zip"] = "ssl",
        ["WebView2.zip"] = "",
        ["WebView2RuntimeInstaller.zip"] = "WebView2RuntimeInstaller",
        ["content-avatar.zip"] = "content/avatar",
        ["content-configs.zip"] = "content/configs",
        ["content-fonts.zip"] = "content/fonts",
        ["content-sky.zip"] = "content/sky",
        ["content-sounds.zip"] = "content/sounds",
        ["content-textures2.zip"] = "content/textures",
        ["content-models.zip"] = "content/models",
        ["content-platform-fonts.zip"] = "PlatformContent/pc/fonts",
        ["content-platform-dictionaries.zip"] = "PlatformContent/pc/shared_compression_dictionaries",
        ["content-terrain.zip"] = "PlatformContent/pc/terrain",
        ["content-textures3.zip"] = "PlatformContent/pc/textures",
        ["extracontent-luapackages.zip"] = "ExtraContent/LuaPackages",
        ["extracontent-translations.zip"] = "ExtraContent/translations",
        ["extracontent-models.zip"] = "ExtraContent/models",
        ["extracontent-textures.zip"] = "ExtraContent/textures",
        ["extracontent-places.zip"] = "ExtraContent/places",
    };

    private static Dictionary<string, string> With(params (string Name, string Folder)[] own)
    {
        var map = new Dictionary<string, string>(Shared, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, folder) in own) map[name] = folder;
        return map;
    }

    public static RobloxProduct Player { get; } = new("Versions", "RobloxPlayerBeta.exe", "WindowsPlayer",
        With(("RobloxApp.zip", "")));

    public static RobloxProduct Studio { get; } = new("StudioVersions", "RobloxStudioBeta.exe", "WindowsStudio64",
        With(("RobloxStudio.zip", ""), ("Libraries.zip", ""), ("LibrariesQt5.zip", ""),
            ("content-studio_svg_textures.zip", "content/studio_svg_textures"), ("content-qt_translations.zip", "content/qt_translations"),
            ("content-api-docs.zip", "content/api_docs"), ("extracontent-scripts.zip", "ExtraContent/scripts"),
            ("BuiltInPlugins.zip", "BuiltInPlugins"), ("BuiltInStandalonePlugins.zip", "BuiltInStandalonePlugins"),
            ("ApplicationConfig.zip", "ApplicationConfig"), ("Plugins.zip", "Plugins"), ("Qml.zip", "Qml"),
            ("StudioFonts.zip", "StudioFonts"), ("RibbonConfig.zip", "RibbonConfig")));
}

/// <summary>One line of a version's package manifest.</summary>
public sealed record RobloxPackage(string Name, string Md5, long PackedSize);

/// <summary>A status line of a launch or install, with its percentage when one is known.</summary>
public sealed record LaunchProgress(string Status, double? Percent = null);
