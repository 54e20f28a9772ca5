#!/usr/bin/env python3
"""Stand-in for the game launchers' own files (Steam, Epic Games, Battle.net, Riot Client): lays them out
the way each launcher leaves them on disk, for the Games module's sources to read.

  lay_out.py --out DIR [--programdata DIR] [--appdata DIR]   lay out the launchers, print the env to use
  lay_out.py --remove --programdata DIR                      remove what an earlier run laid under programdata

Steam goes under DIR/steam (point the module at it with SOLVARO_GAMES_STEAM_ROOT), its second library
under DIR/steamlib2, game folders under DIR/games. Epic, Battle.net and Riot keep their records in the
machine-wide data folder (.NET's CommonApplicationData: /usr/share here, %ProgramData% on Windows), which
--programdata names; Battle.net's user settings go under --appdata (ApplicationData: $XDG_CONFIG_HOME).
The Riot client is a small shell script that records the arguments it was started with in DIR/riot-launches.log.
"""
import argparse, json, os, shutil, struct, sys, zlib

def write(path, data, mode=None):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb" if isinstance(data, bytes) else "w") as f:
        f.write(data)
    if mode: os.chmod(path, mode)

def jpeg(width, height):
    """A baseline grey JPEG: every 8x8 block has DC 0 and no AC, coded with one-symbol Huffman tables."""
    seg = lambda marker, body: b"\xff" + bytes([marker]) + struct.pack(">H", len(body) + 2) + body
    dqt = seg(0xDB, b"\x00" + b"\x01" * 64)
    sof = seg(0xC0, b"\x08" + struct.pack(">HH", height, width) + b"\x01\x01\x11\x00")
    one = b"\x01" + b"\x00" * 15
    dht = seg(0xC4, b"\x00" + one + b"\x00") + seg(0xC4, b"\x10" + one + b"\x00")
    sos = seg(0xDA, b"\x01\x01\x00\x00\x3f\x00")
    blocks = ((width + 7) // 8) * ((height + 7) // 8)
    bits = "00" * blocks                       # DC category 0, then end of block
    bits += "1" * (-len(bits) % 8)
    data = bytes(int(bits[i:i + 8], 2) for i in range(0, len(bits), 8))
    return b"\xff\xd8" + dqt + sof + dht + sos + data + b"\xff\xd9"

def png(width, height, rgb):
    raw = b"".join(b"\x00" + bytes(rgb) * width for _ in range(height))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))

def vdf(node, indent=0):
    """Steam's text KeyValues."""
    out, pad = "", "\t" * indent
    for k, v in node.items():
        if isinstance(v, dict):
            out += f'{pad}"{k}"\n{pad}{{\n{vdf(v, indent + 1)}{pad}}}\n'
        else:
            out += f'{pad}"{k}"\t\t"{v}"\n'
    return out

def binary_vdf(node):
    """Steam's binary KeyValues (shortcuts.vdf): 0 map, 1 string, 2 int32, 8 end of map."""
    out = b""
    for k, v in node.items():
        key = k.encode() + b"\x00"
        if isinstance(v, dict): out += b"\x00" + key + binary_vdf(v) + b"\x08"
        elif isinstance(v, int): out += b"\x02" + key + struct.pack("<i", v if v < 2**31 else v - 2**32)
        else: out += b"\x01" + key + v.encode() + b"\x00"
    return out

def varint(n):
    out = b""
    while True:
        b = n & 0x7F
        n >>= 7
        if n: out += bytes([b | 0x80])
        else: return out + bytes([b])

def pb(fields):
    """Protocol buffer message from (number, value) pairs: str/bytes/list as length-delimited, int as varint."""
    out = b""
    for num, v in fields:
        if isinstance(v, int): out += varint(num << 3) + varint(v)
        else:
            data = pb(v) if isinstance(v, list) else (v.encode() if isinstance(v, str) else v)
            out += varint(num << 3 | 2) + varint(len(data)) + data
    return out

def exe(path, body="exit 0"):
    write(path, "#!/bin/sh\n" + body + "\n", 0o755)

def steam(out):
    root, lib2 = os.path.join(out, "steam"), os.path.join(out, "steamlib2")
    write(os.path.join(root, "steamapps", "libraryfolders.vdf"), vdf({"libraryfolders": {
        "0": {"path": root, "apps": {"400": "1000"}},
        "1": {"path": lib2, "apps": {"70": "2000"}}}}))
    manifests = [
        (root, {"appid": "400", "name": "Portal", "installdir": "Portal", "StateFlags": "4", "LastUpdated": "1690000000",
                "SizeOnDisk": "4500000000", "LastPlayed": "1699000000"}),
        (root, {"appid": "228980", "name": "Steamworks Common Redistributables", "installdir": "Steamworks Shared", "StateFlags": "4"}),
        (lib2, {"appid": "70", "name": "Half-Life", "installdir": "Half-Life", "StateFlags": "1048580", "LastUpdated": "1695000000",
                "SizeOnDisk": "600000000", "BytesToDownload": "2000", "BytesDownloaded": "1500"}),
    ]
    for lib, m in manifests:
        write(os.path.join(lib, "steamapps", f"appmanifest_{m['appid']}.acf"), vdf({"AppState": m}))
        os.makedirs(os.path.join(lib, "steamapps", "common", m["installdir"]), exist_ok=True)
    write(os.path.join(root, "steamapps", "common", "Portal", "portal.exe"), b"MZ")
    cache = os.path.join(root, "appcache", "librarycache")
    write(os.path.join(cache, "400", "library_600x900.jpg"), jpeg(600, 900))
    write(os.path.join(cache, "400", "library_hero.jpg"), jpeg(1920, 620))
    write(os.path.join(cache, "70", "library_600x900.jpg"), jpeg(300, 450))
    cfg = os.path.join(root, "userdata", "12345678", "config")
    write(os.path.join(cfg, "localconfig.vdf"), vdf({"UserLocalConfigStore": {"Software": {"Valve": {"Steam": {"apps": {
        "400": {"LastPlayed": "1700000000", "Playtime": "95"},
        "70": {"LastPlayed": "1650000000", "Playtime": "12"}}}}}}}))
    write(os.path.join(cfg, "librarycache", "400.json"),
          json.dumps([["achievements", {"version": 2, "data": {"nTotal": 15, "nAchieved": 3}}]]))
    emu = os.path.join(out, "games", "Emulator")
    exe(os.path.join(emu, "emulator.sh"))
    write(os.path.join(cfg, "shortcuts.vdf"), binary_vdf({"shortcuts": {
        "0": {"appid": 3000000001, "AppName": "Emulator", "Exe": f'"{emu}/emulator.sh"', "StartDir": f'"{emu}/"',
              "icon": "", "IsHidden": 0, "LastPlayTime": 1698000000},
        "1": {"appid": 3000000002, "AppName": "Hidden Tool", "Exe": f'"{emu}/emulator.sh"', "StartDir": f'"{emu}/"',
              "icon": "", "IsHidden": 1, "LastPlayTime": 0}}}) + b"\x08")
    write(os.path.join(cfg, "grid", "3000000001p.png"), png(60, 90, (40, 90, 160)))
    return root

def epic(out, pd):
    data = os.path.join(pd, "Epic")
    game = os.path.join(out, "games", "Sugarplum")
    write(os.path.join(game, "Sugarplum.exe"), b"MZ")
    items = [
        {"AppName": "Sugarplum", "DisplayName": "Sugarplum Drift", "CatalogNamespace": "ns1", "CatalogItemId": "item1",
         "InstallLocation": game, "LaunchExecutable": "Sugarplum.exe", "InstallSize": 123456789,
         "AppCategories": ["public", "games", "applications"], "bIsIncompleteInstall": False},
        {"AppName": "SugarplumSoundtrack", "DisplayName": "Sugarplum Drift Soundtrack", "CatalogNamespace": "ns1",
         "CatalogItemId": "item2", "InstallLocation": game, "AppCategories": ["addons"], "bIsIncompleteInstall": False},
    ]
    for i, m in enumerate(items):
        write(os.path.join(data, "EpicGamesLauncher", "Data", "Manifests", f"{i:032X}.item"), json.dumps(m, indent=2))
    write(os.path.join(data, "UnrealEngineLauncher", "LauncherInstalled.dat"), json.dumps({"InstallationList": [
        {"InstallLocation": game, "AppName": "Sugarplum", "AppVersion": "1.0"}]}, indent=2))
    return data

def battlenet(out, pd, appdata):
    agent = os.path.join(pd, "Battle.net", "Agent")
    s2 = os.path.join(out, "games", "StarCraft II")
    os.makedirs(s2, exist_ok=True)
    launchable = [(4, [(1, [(1, 1)])])]
    products = [
        [(1, "agent"), (2, "agent"), (3, [(1, os.path.join(out, "games", "Agent"))])],
        [(1, "s2"), (2, "s2"), (3, [(1, s2)])] + launchable,
        [(1, "wow"), (2, "wow"), (3, [(1, os.path.join(out, "games", "World of Warcraft"))])] + launchable,
    ]
    write(os.path.join(agent, "product.db"), pb([(1, p) for p in products]))
    write(os.path.join(agent, "aggregate.json"), json.dumps({"installed": [
        {"product_id": "s2", "name": "StarCraft II", "last_played_timestamp": 1697000000000}]}, indent=2))
    write(os.path.join(appdata, "Battle.net", "Battle.net.config"),
          json.dumps({"Games": {"s2": {"LastPlayed": "1697500000"}}}, indent=2))
    return os.path.dirname(agent)

def riot(out, pd):
    root = os.path.join(pd, "Riot Games")
    client = os.path.join(out, "riot", "Riot Client", "RiotClientServices.exe")
    exe(client, f'echo "$@" >> "{os.path.join(out, "riot-launches.log")}"')
    write(os.path.join(root, "RiotClientInstalls.json"), json.dumps({"rc_default": client, "rc_live": client}, indent=2))
    val = os.path.join(out, "games", "Riot Games", "VALORANT")
    write(os.path.join(val, "live", "VALORANT.exe"), b"MZ")
    meta = os.path.join(root, "Metadata", "valorant.live")
    write(os.path.join(meta, "valorant.live.product_settings.yaml"),
          f'product_install_full_path: "{val}"\nproduct_install_root: "{os.path.dirname(val)}"\nshould_repair: false\n')
    return root

def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("--out")
    ap.add_argument("--programdata", default="/usr/share")
    ap.add_argument("--appdata", default=os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config"))
    ap.add_argument("--remove", action="store_true")
    a = ap.parse_args()
    laid = [os.path.join(a.programdata, n) for n in ("Epic", "Battle.net", "Riot Games")]
    if a.remove:
        for d in laid:
            if os.path.exists(os.path.join(d, ".laid-by-stand-in")): shutil.rmtree(d)
        return
    if not a.out: ap.error("--out is needed")
    for d in laid:
        if os.path.exists(d) and not os.path.exists(os.path.join(d, ".laid-by-stand-in")):
            sys.exit(f"{d} exists and was not laid by this script; not touching it")
    out = os.path.abspath(a.out)
    root = steam(out)
    epic(out, a.programdata)
    battlenet(out, a.programdata, a.appdata)
    riot(out, a.programdata)
    for d in laid: write(os.path.join(d, ".laid-by-stand-in"), "")
    print(f"SOLVARO_GAMES_STEAM_ROOT={root}")
    print(f"XDG_CONFIG_HOME={a.appdata}")

if __name__ == "__main__":
    main()
