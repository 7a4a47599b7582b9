#!/usr/bin/env python3
# Stand-in for the game's own packer (the game and its tools can't be had here).
# Packs the untranslated stand-in scripts in stubs/orig into stubs/scr.paz, in the plain
# layout PazArchive reads: uint32 count; per entry name (Shift-JIS, 0-terminated),
# uint32 offset, uint32 size; then the data in entry order. All numbers little-endian.
import os, struct

here = os.path.dirname(os.path.abspath(__file__))
names = sorted(os.listdir(os.path.join(here, 'orig')))
datas = [open(os.path.join(here, 'orig', n), 'rb').read() for n in names]
off = 4 + sum(len(n.encode('shift_jis')) + 9 for n in names)
head, body = struct.pack('<I', len(names)), b''
for n, d in zip(names, datas):
    head += n.encode('shift_jis') + b'\0' + struct.pack('<II', off + len(body), len(d))
    body += d
open(os.path.join(here, 'scr.paz'), 'wb').write(head + body)
