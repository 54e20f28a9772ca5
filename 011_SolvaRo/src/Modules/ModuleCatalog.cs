using SolvaRo.Core;
using SolvaRo.Modules.Helpers;

namespace SolvaRo.Modules;

/// <summary>Every module this hub knows. A module app (edition) carries only the modules it hosts.</summary>
public static class ModuleCatalog
{
    /// <summary>Plug-in modules by id, with the name shown while their files are missing.</summary>
    private static readonly (string Id, string Name)[] PluginIds =
    [
        ("github", "Github Connect"),
        ("kick", "Kickify"),
        ("windows", "Taskbar"),
        ("wallpaper-engine", "Wallpaper Engine"),
        ("notion", "Notion Connect"),
        ("games", "Games"),
        ("stripe", "Stripe Connect"),
        ("govee", "Govee Connect"),
        ("wavelink", "Wave Link Connect"),
        ("football", "Football"),
        ("obsidian", "Obsidian Connect"),
        ("island", "Dynamic Island"),
        ("homeassistant", "Home Assistant"),
        ("streamlabs", "Streamlabs Desktop"),
        ("broadlink", "Broadlink"),
        ("playnite", "Playnite"),
    ];

    public static IReadOnlyList<IHubModule> Create()
    {
        var all = new List<IHubModule>();
        foreach (var spec in (HelperSpec[])[HelperSpecs.Deckord, HelperSpecs.Launchify, HelperSpecs.TwitchWatch])
            if (Wanted(spec.Info.Id)) all.Add(new HelperModule(spec));
        if (Wanted(HelperSpecs.BrowserMedia.Info.Id)) all.Add(new BrowserMediaModule());
        foreach (var (id, name) in PluginIds)
            if (Wanted(id)) all.Add(Plugins.Load(id, name));
        return all;
    }

    private static bool Wanted(string id) => !Edition.IsSingle || Edition.Hosts(id);
}
