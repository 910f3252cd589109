#!/usr/bin/env bash
# Sets up what the build and the tests need when it is missing: Mono's class libraries and
# the 32-bit Mono beside them (the module keeps pointers in 4-byte ints), the 32-bit C
# compiler, and the stand-in library built from stubs/ into .mono32/lib.
set -euo pipefail
cd "$(dirname "$0")"
case "$(dpkg --print-architecture)" in
  arm64|armhf) m32=armhf; cc=(arm-linux-gnueabihf-gcc); ccpkg=gcc-arm-linux-gnueabihf ;;
  amd64|i386) m32=i386; cc=(gcc -m32); ccpkg=gcc-multilib ;;
  *) echo "setup.sh: no 32-bit pair known for $(dpkg --print-architecture)" >&2; exit 1 ;;
esac
root=$PWD/.mono32
export DEBIAN_FRONTEND=noninteractive
if ! command -v "${cc[0]}" >/dev/null || [ ! -x "$root/usr/bin/mono-sgen" ] || [ ! -d /usr/lib/mono/4.5 ] ||
   ! dpkg -s "libgssapi-krb5-2:$m32" >/dev/null 2>&1; then
  dpkg --add-architecture "$m32"
  apt-get update -q
  apt-get install -y -q mono-runtime mono-devel libmono-system-xml-linq4.0-cil \
    "libc6:$m32" "zlib1g:$m32" "libgcc-s1:$m32" \
    "libgssapi-krb5-2:$m32" "$ccpkg"
  # mono-runtime:$m32 cannot be installed beside the system's Mono, so its two packages
  # are unpacked into .mono32 instead.
  rm -rf "$root" && mkdir -p "$root/deb"
  (cd "$root/deb" && apt-get download "mono-runtime-sgen:$m32" "mono-runtime-common:$m32")
  for deb in "$root"/deb/*.deb; do dpkg -x "$deb" "$root"; done
  rm -rf "$root/usr/lib/mono" && ln -s /usr/lib/mono "$root/usr/lib/mono"
fi
mkdir -p "$root/lib"
"${cc[@]}" -shared -fPIC -O2 -o "$root/lib/libcrtstub.so" stubs/crtstub.c
