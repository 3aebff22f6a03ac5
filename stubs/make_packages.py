#!/usr/bin/env python3
# Stand-in package maker: writes the installer's three package zips from placeholder content
# into the folder given (default: the current one). The real packages are not part of this project.
import os, struct, sys, zipfile

out = sys.argv[1] if len(sys.argv) > 1 else "."
# A blank 16x16 icon: one 32-bit image, all pixels transparent (header, directory, BMP header, pixels, mask).
bmp = struct.pack("<IiiHHIIiiII", 40, 16, 32, 1, 32, 0, 0, 0, 0, 0, 0) + bytes(16 * 16 * 4) + bytes(16 * 4)
ico = struct.pack("<HHHBBBBHHII", 0, 1, 1, 16, 16, 0, 0, 1, 32, len(bmp), 22) + bmp

packages = {
    "engine_freecad_26_3.zip": {"engine/FreeCAD/bin/occ_26_3.marker": b"placeholder engine\n"},
    "vendor_py.zip": {"vendor/README.txt": b"placeholder vendor package\n"},
    "app_bundle.zip": {"app/assets/zalnerel_cad.ico": ico},
}
os.makedirs(out, exist_ok=True)
for name, files in packages.items():
    with zipfile.ZipFile(os.path.join(out, name), "w") as z:
        for path, data in files.items():
            z.writestr(path, data)
