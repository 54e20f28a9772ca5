/*
 * Describes the four helpers the hub knows about, as static read-only values built once when
 * HelperSpecs is first used. Each HelperSpec pairs the text and setup guide shown for a module
 * (Info) with the data needed to run and track the helper: executable, status port, URL scheme,
 * log path and kept data. Each also carries a LegacyFootprint, which holds the folder,
 * executables, process name and run and uninstall entry names of an older standalone install of
 * the same helper. Every folder path goes through one local helper rooted at Paths.LocalAppData,
 * so each spec's log file sits in the folder its Legacy.Dir names.
 */
using SolvaRo.Core;

namespace SolvaRo.Modules.Helpers;

/// <summary>
/// The four helpers the hub manages.
///
/// StatusPort is 57117 for Deckord, 57131 for Launchify, 57123 for Twitchify
/// Watch Sync and 21222 for BMC, matching each helper's own status endpoint.
/// </summary>
public static class HelperSpecs
{
    /// <summary>
    /// Roots a folder name under Paths.LocalAppData, so Local("Deckord") gives the Deckord folder
    /// inside that base. Each spec calls it twice with the same name, once inside LogFile and once
    /// for Legacy.Dir, so renaming one call without the other separates the log from the legacy
    /// folder. These paths are computed during type initialization because they sit in static
    /// readonly initializers. An exception thrown there reaches callers as a
    /// TypeInitializationException on first use of HelperSpecs.
    /// </summary>
    static string Local(string dir) => Path.Combine(Paths.LocalAppData, dir);

    /// <summary>
    /// Info.Ports holds only 57117, the same value as StatusPort. The redirect step's Copy text and
    /// its Warning both name port 57116, so changing that port means editing both strings together.
    /// In Legacy, Exe repeats the top-level Exe exactly, and ProcessName, RunValue and UninstallKey
    /// each equal the executable name without ".exe", here DeckordHelper. KeptData lists, in
    /// user-facing words, what remains on the PC, here the sign-in connection made from the widget.
    /// </summary>
    public static readonly HelperSpec Deckord = new()
    {
        Info = new ModuleInfo
        {
            Id = "deckord",
            Name = "Deckord Helper",
            Summary = "Discord voice controls for the Deckord widget.",
            Description = "Connects the Deckord widget to the Discord app on this PC: mute, deafen, camera, screen share, and who is talking, live. It signs in once with your own Discord application, from the widget.",
            Image = "deckord.webp",
            UsedBy = ["Deckord widget", "SysaLor Discord buttons"],
            GuideUrl = "https://widgets.example/products/deckord-widget",
            Ports = [57117],
            Guide = new ModuleGuide
            {
                Title = "Set up Deckord",
                Steps =
                [
                    new GuideStep
                    {
                        // Each guide opens with this pattern: Text ending in "You need:", Items
                        // listing prerequisites, and Bullets set to true, because those items are
                        // conditions and not steps to perform in turn. Steps without Bullets hold
                        // actions that build on earlier ones. For example, the application must
                        // exist before its redirect is added, and its Client ID and Secret must be
                        // copied before the connect form can take them.
                        Title = "Before you start",
                        Text = "Deckord controls the Discord desktop app on this PC. You need:",
                        Items =
                        [
                            "The Discord desktop app, open and signed in. Discord in a browser tab won't work.",
                            "The Deckord widget from the Elgato Marketplace.",
                            "Deckord Helper switched on here in SolvaRo. There's nothing else to install."
                        ],
                        Bullets = true,
                        Tip = "Discord Nitro isn't needed."
                    },
                    new GuideStep
                    {
                        Title = "Create your Discord application",
                        Text = "Discord asks every app that controls it to register once. The application is free, and it belongs to you.",
                        Items =
                        [
                            "Open the Discord Developer Portal and sign in with the account you use.",
                            "Click New Application in the top-right corner.",
                            "Name it Deckord, agree to the terms, then click Create."
                        ],
                        Links = [new GuideLink("Open the Developer Portal", "https://discord.com/developers/applications")],
                        Tip = "Keep the tab open. You need it for the next two steps."
                    },
                    new GuideStep
                    {
                        Title = "Add the redirect URL",
                        Items =
                        [
                            "Click OAuth2 in the left sidebar.",
                            "Under Redirects, click Add Redirect and paste the address below.",
                            "Click Save Changes at the bottom of the page."
                        ],
                        Copy = "http://localhost:57116",
                        Warning = "It must match exactly. https instead of http, a missing :57116 or a trailing slash all cause an \"Invalid OAuth2 redirect_uri\" error later."
                    },
                    new GuideStep
                    {
                        Title = "Copy your Client ID and Client Secret",
                        Items =
                        [
                            "Still in OAuth2, click Copy under Client ID.",
                            "Under Client Secret, click Reset Secret if none is shown, then click Copy."
                        ],
                        Warning = "Treat the secret like a password. Discord shows it only once, and it should never appear in a screenshot or message."
                    },
                    new GuideStep
                    {
                        Title = "Add the widget in iCUE",
                        Items =
                        [
                            "Double-click deckord.icuewidget. iCUE imports it.",
                            "If nothing happens, open iCUE, select your XENEON EDGE, go to Widgets and import the file with +.",
                            "Drag Deckord onto a screen area and pick a size."
                        ]
                    },
                    new GuideStep
                    {
                        Title = "Connect Discord",
                        Items =
                        [
                            "In the widget's connect form, paste your Client ID and Client Secret.",
                            "Tap Connect Discord.",
                            "Approve the prompt in Discord. It asks once, including for camera and screen share."
                        ],
                        Tip = "From then on the widget reconnects by itself, across restarts."
                    }
                ]
            }
        },
        Exe = "DeckordHelper.exe",
        StatusPort = 57117,
        Scheme = "deckord",
        SchemeLabel = "Deckord Helper",
        LogFile = Path.Combine(Local("Deckord"), "helper.log"),
        KeptData = ["your Discord connection"],
        Legacy = new LegacyFootprint
        {
            DisplayName = "Deckord Helper",
            Dir = Local("Deckord"),
            Exe = "DeckordHelper.exe",
            SetupExe = "Deckord Helper Setup.exe",
            ProcessName = "DeckordHelper",
            RunValue = "DeckordHelper",
            UninstallKey = "DeckordHelper"
        }
    };

    /// <summary>
    /// Launchify has the same shape as Deckord. It has one port equal to StatusPort, no Args or
    /// IdleMessage, and legacy names derived from LaunchifyHelper.exe the same way: the process,
    /// run and uninstall names drop the extension. Its only KeptData entry is the icon cache. Its
    /// guide has no sign-in or credential step, so it goes from prerequisites straight to adding
    /// the widget.
    /// </summary>
    public static readonly HelperSpec Launchify = new()
    {
        Info = new ModuleInfo
        {
            Id = "launchify",
            Name = "Launchify Helper",
            Summary = "Opens and switches apps for the Launchify widget.",
            Description = "Tells the Launchify widget which apps are open, minimized or in front, and lets it launch, focus, minimize or close them, or move a window to another monitor. It also gives the widget your Start menu apps and their icons.",
            Image = "launchify.webp",
            UsedBy = ["Launchify widget"],
            GuideUrl = "https://widgets.example/products/launchify",
            Ports = [57131],
            Guide = new ModuleGuide
            {
                Title = "Set up Launchify",
                Steps =
                [
                    new GuideStep
                    {
                        // Bullets is set here and on "Read a tile" and "Make it yours", whose
                        // Items are separate facts or options. "Pin your first app" leaves it
                        // unset because its items run in sequence, from opening the picker to
                        // closing it. The first item here gives a minimum iCUE version, the only
                        // version requirement in any guide.
                        Title = "Before you start",
                        Text = "Launchify shows your apps as live tiles on the XENEON EDGE: tap one to launch it, tap again to bring its window forward. You need:",
                        Items =
                        [
                            "iCUE 5.45 or newer.",
                            "The Launchify widget (launchify.icuewidget).",
                            "Launchify Helper switched on here in SolvaRo. No account, and nothing else to install."
                        ],
                        Bullets = true
                    },
                    new GuideStep
                    {
                        Title = "Add the widget in iCUE",
                        Items =
                        [
                            "Double-click launchify.icuewidget. iCUE imports it.",
                            "If nothing happens, open iCUE, select your XENEON EDGE, go to Widgets and import the file with +.",
                            "Drag Launchify onto a screen area and size it however you like."
                        ],
                        Tip = "The dot next to the name in the widget's header turns green when it finds the helper."
                    },
                    new GuideStep
                    {
                        Title = "Pin your first app",
                        Items =
                        [
                            "Tap + in the header, or Add your first app.",
                            "Pick where to look: Running now, Installed (your Start menu and desktop shortcuts), or Browse for anything else.",
                            "Tap an app to pin it. The picker stays open, so keep going.",
                            "Tap ‹ when you're done."
                        ]
                    },
                    new GuideStep
                    {
                        Title = "Read a tile",
                        Text = "The dot and the line under each name show what the app is doing:",
                        Items =
                        [
                            "Dim icon: closed. A tap launches it.",
                            "Filled dot: running. A tap brings it forward.",
                            "Hollow dot: minimized. A tap restores it.",
                            "Accent ring: the window in front. A tap minimizes it.",
                            "Red tile: waiting for a second tap to close the app."
                        ],
                        Bullets = true,
                        Tip = "Long-press an app for its menu, for example to send it to another monitor."
                    },
                    new GuideStep
                    {
                        Title = "Make it yours",
                        Items =
                        [
                            "Preferences → Touch sets what a tap, a double tap and a long press do.",
                            "Tap the pencil to reorder and remove apps with one tap each.",
                            "Pick a grid or a list, and an app size from 60% to 180%."
                        ],
                        Bullets = true,
                        Tip = "Lost the gear? Long-press the empty background for about half a second."
                    }
                ]
            }
        },
        Exe = "LaunchifyHelper.exe",
        StatusPort = 57131,
        Scheme = "launchify",
        SchemeLabel = "Launchify Helper",
        LogFile = Path.Combine(Local("Launchify"), "helper.log"),
        KeptData = ["the app icon cache"],
        Legacy = new LegacyFootprint
        {
            DisplayName = "Launchify Helper",
            Dir = Local("Launchify"),
            Exe = "LaunchifyHelper.exe",
            SetupExe = "Launchify Helper Setup.exe",
            ProcessName = "LaunchifyHelper",
            RunValue = "LaunchifyHelper",
            UninstallKey = "LaunchifyHelper"
        }
    };

    /// <summary>
    /// The folder name passed to Local here, TwitchModeration, does not follow the module Id or
    /// Name, and both LogFile and Legacy.Dir use it, so they must change together. Scheme is
    /// twitchify-helper, not the Id twitch-watch, and the legacy DisplayName and SetupExe each
    /// differ from SchemeLabel, so none of these strings can be built from another. This is the
    /// only spec that sets no KeptData, which leaves that property at HelperSpec's default.
    /// </summary>
    public static readonly HelperSpec TwitchWatch = new()
    {
        Info = new ModuleInfo
        {
            Id = "twitch-watch",
            Name = "Twitchify Watch Sync",
            Summary = "Shows the Twitch channels open in your browser on the Twitchify widget.",
            Description = "Links the Twitchify Watch Sync browser extension (Chrome, Firefox) to the Twitchify widget, so the channels you have open appear on the widget. Only channel names travel, and only on this PC.",
            Image = "twitch-watch.webp",
            UsedBy = ["Twitchify widget", "Watch Sync browser extension"],
            GuideUrl = "https://widgets.example/products/twitchify-watch-sync",
            Ports = [57123],
            Guide = new ModuleGuide
            {
                Title = "Set up Watch Sync",
                Steps =
                [
                    new GuideStep
                    {
                        // The last step of this guide sets Text and Tip but no Items. It is the
                        // only step across the four guides without Items, so whatever renders
                        // steps must handle Items left at its default here. The first step states
                        // that the module is optional, and no step in this guide carries a
                        // Warning.
                        Title = "Before you start",
                        Text = "Watch Sync shows the Twitch channels open in your browser on the Twitchify widget. It's optional: Twitchify works without it. You need:",
                        Items =
                        [
                            "Twitchify on your XENEON EDGE, connected to your Twitch account.",
                            "Twitchify Watch Sync switched on here in SolvaRo. There's no separate helper to install."
                        ],
                        Bullets = true
                    },
                    new GuideStep
                    {
                        Title = "Add the browser extension",
                        Text = "The extension sends the names of your open Twitch channels to this PC. Nothing else leaves the browser.",
                        Items =
                        [
                            "Install Twitchify Watch Sync from the Chrome Web Store. It works in Chrome, Edge, Brave and other Chromium browsers.",
                            "Open a Twitch channel in a tab."
                        ],
                        Links = [new GuideLink("Open the Chrome Web Store", "https://chromewebstore.google.com/detail/mnjkbbgbhhabombhiceokpikehdegajp")],
                        Tip = "Firefox isn't in the store yet. The Twitchify guide on widgets.example shows how to load the add-on by hand."
                    },
                    new GuideStep
                    {
                        Title = "Turn it on in the widget",
                        Items =
                        [
                            "On the EDGE, open Preferences (the sliders button in the header).",
                            "Turn on Channels open in my browser.",
                            "Optionally, turn on Follow the focused tab, so the chat switches with you."
                        ],
                        Tip = "Your open channels appear under Watching in the channel list."
                    },
                    new GuideStep
                    {
                        Title = "Check the connection",
                        Text = "In Preferences, the Connection section shows three dots: Twitch, SolvaRo and Extension. When all three are green, Watch Sync is working.",
                        Tip = "The extension's toolbar badge shows how many channels it's sharing."
                    }
                ]
            }
        },
        Exe = "TwitchWatchHelper.exe",
        StatusPort = 57123,
        Scheme = "twitchify-helper",
        SchemeLabel = "Twitchify Watch Sync",
        LogFile = Path.Combine(Local("TwitchModeration"), "helper.log"),
        Legacy = new LegacyFootprint
        {
            DisplayName = "Twitchify Watch Sync Helper",
            Dir = Local("TwitchModeration"),
            Exe = "TwitchWatchHelper.exe",
            SetupExe = "Twitch Watch Sync Setup.exe",
            ProcessName = "TwitchWatchHelper",
            RunValue = "TwitchWatchHelper",
            UninstallKey = "TwitchWatchHelper"
        }
    };

    /// <summary>
    /// This spec differs from the other three in four ways. Ports lists 21221 beside the status
    /// port 21222. Args is set explicitly to an empty list, and IdleMessage is set. Legacy carries
    /// ExtraFiles. The other specs leave Args and IdleMessage at HelperSpec's defaults, so code
    /// reading them meets both the set and the unset case. ExtraFiles names three files beyond Exe
    /// and SetupExe, including a separate file called Setup.exe, as part of the older footprint.
    /// </summary>
    public static readonly HelperSpec BrowserMedia = new()
    {
        Info = new ModuleInfo
        {
            Id = "bmc",
            Name = "Browser Media Controls Helper",
            Summary = "Brings your browser's media to the Browser Media Controls widget.",
            Description = "Relays what is playing in Chrome, Edge, Brave or Firefox (through the Browser Media Controls extension) to the widget, and the widget's buttons back. Your browser starts it. Multi-PC adds the media playing on a second PC.",
            Image = "bmc.webp",
            UsedBy = ["Browser Media Controls widget", "Browser Media Controls extension"],
            GuideUrl = "https://widgets.example/products/browser-media-controls-widget",
            Ports = [21222, 21221],
            Guide = new ModuleGuide
            {
                Title = "Set up Browser Media Controls",
                Steps =
                [
                    new GuideStep
                    {
                        // The prerequisites here and the extension step both say the browser
                        // starts the helper, matching this spec's IdleMessage, so keep the wording
                        // in line if that launch path changes. The extension step is the only one
                        // in the four guides with two links, one per store. Edge and Brave are
                        // pointed at the first store, so no third link is needed.
                        Title = "Before you start",
                        Text = "The widget shows what's playing in your browser, with live artwork, and controls it by touch. You need:",
                        Items =
                        [
                            "Chrome, Edge, Brave or Firefox.",
                            "The Browser Media Controls widget from the Elgato Marketplace.",
                            "Browser Media Controls Helper switched on here in SolvaRo. Your browser starts it when it needs it."
                        ],
                        Bullets = true
                    },
                    new GuideStep
                    {
                        Title = "Add the browser extension",
                        Items =
                        [
                            "Install Browser Media Controls for your browser. Edge and Brave use the Chrome Web Store.",
                            "Keep the browser open. It starts the helper by itself."
                        ],
                        Links =
                        [
                            new GuideLink("Chrome Web Store", "https://chromewebstore.google.com/detail/browser-media-controls/cfahigpbeoiogheojkdmiebfcampoffa"),
                            new GuideLink("Firefox Add-ons", "https://addons.mozilla.org/en-US/firefox/addon/browser-media-controls/")
                        ]
                    },
                    new GuideStep
                    {
                        Title = "Add the widget in iCUE",
                        Items =
                        [
                            "Double-click the widget's .icuewidget file. iCUE imports it.",
                            "If nothing happens, open iCUE, select your XENEON EDGE, go to Widgets and import the file with +.",
                            "Drag Browser Media Controls onto a screen area and pick a size."
                        ]
                    },
                    new GuideStep
                    {
                        Title = "Play something",
                        Text = "Start a video or a song in a browser tab: YouTube, YouTube Music, Twitch, Netflix, SoundCloud and many more. The widget shows it with its artwork.",
                        Items =
                        [
                            "Tap to play, pause or skip.",
                            "Drag the progress bar to seek, and set the volume.",
                            "Switch between media tabs, or focus or close one."
                        ],
                        Bullets = true,
                        Tip = "Have a second PC? Turn on Multi-PC in this module's details to show its media too."
                    }
                ]
            }
        },
        Exe = "BrowserMediaControlsHelper.exe",
        Args = [],
        StatusPort = 21222,
        IdleMessage = "Starts with your browser",
        Scheme = "bmcontrols",
        SchemeLabel = "Browser Media Controls",
        LogFile = Path.Combine(Local("BrowserMediaControls"), "helper.log"),
        KeptData = ["the Multi-PC pairing"],
        Legacy = new LegacyFootprint
        {
            DisplayName = "Browser Media Controls Helper",
            Dir = Local("BrowserMediaControls"),
            Exe = "BrowserMediaControlsHelper.exe",
            SetupExe = "BMC Helper Setup.exe",
            ProcessName = "BrowserMediaControlsHelper",
            RunValue = "BrowserMediaControlsHelper",
            UninstallKey = "BrowserMediaControlsHelper",
            ExtraFiles = ["com.sybedor.bmc_helper.chromium.json", "com.sybedor.bmc_helper.firefox.json", "Setup.exe"]
        }
    };
}
