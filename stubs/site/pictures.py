"""Small PNG pictures for the stand-ins (screenshots, skin previews, avatars), written
with the standard library: a two-colour gradient with a disc in the middle."""
import struct
import zlib


def png(width, height, top, bottom, disc=(255, 255, 255)):
    rows = bytearray()
    radius = min(width, height) // 4
    for y in range(height):
        rows.append(0)  # no filter
        t = y / max(1, height - 1)
        shade = bytes(int(a + (b - a) * t) for a, b in zip(top, bottom))
        for x in range(width):
            inside = (x - width // 2) ** 2 + (y - height // 2) ** 2 < radius * radius
            rows += bytes(disc) if inside else shade

    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data) & 0xffffffff)

    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(bytes(rows), 9)) + chunk(b'IEND', b''))
