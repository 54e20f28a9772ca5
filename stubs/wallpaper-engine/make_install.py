#!/usr/bin/python3
# Stand-in for a Wallpaper Engine install (the Steam folder wallpaper_engine), for running the
# wallpaper-engine module on this machine: makes <folder> with the stand-in wallpaper64.exe,
# a config.json with one monitor, and a small library: a scene (scene.json, model, material and
# a TEXV0005 texture the still renderer decodes), a video and a web wallpaper (loose project.json:
# BOM, comments, trailing commas, tags as one string), one of them under the workshop folder.
#   python3 stubs/wallpaper-engine/make_install.py <folder>
#   SOLVARO_WE_DIR=<folder> <hub>
import json, os, shutil, struct, sys, zlib

W, H = 64, 36

def pixels():
    # A diagonal gradient, so the picture has contrast.
    return [(x * 255 // (W - 1), y * 255 // (H - 1), 128, 255) for y in range(H) for x in range(W)]

def png(px):
    raw = b"".join(b"\0" + bytes(c for p in px[y * W:(y + 1) * W] for c in p[:3]) for y in range(H))
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", W, H, 8, 2, 0, 0, 0)) \
        + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")

def tex(px):
    # TEXV0005 / TEXI0001, format 0 (R8G8B8A8), container TEXB0002, one image, one uncompressed mip.
    data = bytes(c for p in px for c in p)
    head = b"TEXV0005\0" + b"TEXI0001\0" + struct.pack("<7i", 0, 0, W, H, W, H, 0)
    return head + b"TEXB0002\0" + struct.pack("<ii", 1, 1) + struct.pack("<5i", W, H, 0, 0, len(data)) + data

# A 1x1 GIF.
GIF = bytes.fromhex("47494638396101000100800000000000ffffff21f90401000000002c00000000010001000002024401003b")

def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data if isinstance(data, bytes) else data.encode("utf-8"))

def main(root):
    root = os.path.abspath(root)
    os.makedirs(root, exist_ok=True)
    here = os.path.dirname(os.path.abspath(__file__))
    shutil.copy(os.path.join(here, "wallpaper64.exe"), os.path.join(root, "wallpaper64.exe"))
    os.chmod(os.path.join(root, "wallpaper64.exe"), 0o755)
    os.makedirs(os.path.join(root, "assets"), exist_ok=True)
    px = pixels()

    scene = os.path.join(root, "projects", "myprojects", "gradient")
    write(os.path.join(scene, "project.json"), json.dumps({
        "title": "Gradient", "type": "scene", "file": "scene.json", "preview": "preview.png",
        "tags": ["Abstract", "Colour"], "contentrating": "Everyone",
        "general": {"properties": {"tint": {"type": "color", "value": "1 1 1"}}}}))
    write(os.path.join(scene, "preview.png"), png(px))
    write(os.path.join(scene, "scene.json"), json.dumps({
        "general": {"orthogonalprojection": {"width": W, "height": H}, "clearcolor": "0 0 0"},
        "objects": [{"image": "models/layer.json", "visible": True, "origin": f"{W / 2} {H / 2} 0"}]}))
    write(os.path.join(scene, "models", "layer.json"), json.dumps({"material": "materials/layer.json", "fullscreen": True}))
    write(os.path.join(scene, "materials", "layer.json"), json.dumps({"passes": [{"textures": ["layer"], "blending": "translucent"}]}))
    write(os.path.join(scene, "materials", "layer.tex"), tex(px))

    web = os.path.join(root, "projects", "defaultprojects", "clock")
    write(os.path.join(web, "project.json"), "\ufeff{\n  // a web wallpaper\n  \"title\": \"Clock\",\n  \"type\": \"Web\",\n"
          "  \"file\": \"index.html\",\n  \"preview\": \"preview.gif\",\n  \"tags\": \"Time, Minimal\",\n}\n")
    write(os.path.join(web, "index.html"), "<!doctype html><title>Clock</title>")
    write(os.path.join(web, "preview.gif"), GIF)

    video = os.path.join(root, "steamapps", "workshop", "content", "431960", "1000001")
    write(os.path.join(video, "project.json"), json.dumps({
        "title": "Waves", "type": "video", "file": "waves.mp4", "preview": "preview.png", "tags": ["Nature"]}))
    write(os.path.join(video, "waves.mp4"), b"\0\0\0\x18ftypmp42")
    write(os.path.join(video, "preview.png"), png(list(reversed(px))))

    write(os.path.join(root, "config.json"), json.dumps({"standin": {"general": {
        "user": {"monitormap": {"//./DISPLAY1": {"location": 0}}},
        "wallpaperconfig": {"selectedwallpapers": {"Monitor0": {"file": video.replace("\\", "/") + "/waves.mp4", "playlist": None}}}},
        "wproperties": {}}}, indent=2))
    print(root)

if __name__ == "__main__":
    if len(sys.argv) != 2:
        print("usage: make_install.py <folder>", file=sys.stderr)
        sys.exit(2)
    main(sys.argv[1])
