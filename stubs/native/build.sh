#!/usr/bin/env bash
# Stand-in for gdi32.dll, user32.dll and rstrtmgr.dll (see winapi.c): builds the library
# into stubs/out/ and writes stubs/out/mono-config, a copy of Mono's config that maps the
# three DLL names to it. Run Mono with MONO_CONFIG pointing at that file.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../out"
mkdir -p "$out"
out=$(cd "$out" && pwd)
gcc -shared -fPIC -O2 -Wall -o "$out/libwinapi.so" "$here/winapi.c" /usr/lib/libgdiplus.so.0 -lm
sed -e "s#\(dll=\"gdi32\(\.dll\)\?\" target=\)\"[^\"]*\"#\1\"$out/libwinapi.so\"#" \
    -e "s#</configuration>#\t<dllmap dll=\"user32.dll\" target=\"$out/libwinapi.so\" os=\"!windows\"/>\n\t<dllmap dll=\"rstrtmgr.dll\" target=\"$out/libwinapi.so\" os=\"!windows\"/>\n</configuration>#" \
    /etc/mono/config > "$out/mono-config"
