"""A stand-in for the port's build script, which translates the game and builds it with the Switch
toolchain (not rebuilt here). It checks the dump as that script does, reports its six steps and
lays out switch/sm3dl/sm3dl.nro made from the dump and the chosen textures."""
import argparse, hashlib, os, shutil, struct, sys

USA = 0x0004000000054000


def fail(msg):
    print("make_sd: " + msg, flush=True)
    sys.exit(1)


ap = argparse.ArgumentParser()
ap.add_argument("--dump", required=True)
ap.add_argument("--work", required=True)
ap.add_argument("--out", required=True)
ap.add_argument("--textures")
ap.add_argument("--hd-textures", nargs="?", const="the author's pack")
ap.add_argument("--libuam")
ap.add_argument("--shaders")
ap.add_argument("--no-shaders", action="store_true")
a = ap.parse_args()

with open(a.dump, "rb") as f:
    head = f.read(0x110)
    f.seek(0)
    digest = hashlib.file_digest(f, "sha256").hexdigest()
if len(head) < 0x110 or head[0x100:0x104] != b"NCSD":
    fail(f"{a.dump} is not a decrypted cartridge dump (no NCSD header)")
title = struct.unpack_from("<Q", head, 0x108)[0]
if title != USA:
    fail(f"this is not Super Mario 3D Land (USA) (title {title:016x}): the USA cartridge is needed")
print(f"[1/6] dump: Super Mario 3D Land (USA), sha256 {digest}", flush=True)

os.makedirs(a.work, exist_ok=True)
print("[2/6] translating the game's code", flush=True)
shaders = "none" if a.no_shaders else a.shaders or "compiled from the dump"
print(f"[3/6] shaders: {shaders}", flush=True)
print(f"[4/6] building for the Switch (libuam: {a.libuam or 'built in'})", flush=True)
textures = a.textures or a.hd_textures or "the game's own"
print(f"[5/6] HD textures: {textures}", flush=True)
elf = os.path.join(a.work, "sm3dl.nro")
with open(elf, "w", encoding="utf-8") as f:
    f.write(f"SM3DL-nx stand-in build\ndump sha256: {digest}\nshaders: {shaders}\ntextures: {textures}\n")
dest = os.path.join(a.out, "switch", "sm3dl")
os.makedirs(dest, exist_ok=True)
shutil.copyfile(elf, os.path.join(dest, "sm3dl.nro"))
print(f"[6/6] SD card files in {a.out}", flush=True)
