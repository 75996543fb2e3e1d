#!/bin/sh
# Registers the mdbtools ODBC driver (Debian package odbc-mdbtools) in
# /etc/odbcinst.ini under the name the Windows Access driver has, so that
# "Driver={Microsoft Access Driver (*.mdb)}; Dbq=/path/Config.mdb" connection
# strings work with unixODBC.  What gets registered is not libmdbodbc.so
# itself but access_odbc_shim.c (next to this script), built here with cc
# into /usr/local/lib/odbc/: a thin layer over libmdbodbc.so that works
# around faults of mdbtools 1.0.0 (see the top of access_odbc_shim.c).
# Idempotent: the shim is rebuilt and any section of that name is replaced.
# Needs cc (gcc); run as root.
set -eu

NAME='Microsoft Access Driver (*.mdb)'
INI=/etc/odbcinst.ini
SHIM=/usr/local/lib/odbc/libaccessodbcshim.so

LIB=$(dpkg -L odbc-mdbtools 2>/dev/null | grep '/libmdbodbc\.so$' | head -n 1 || true)
if [ -z "$LIB" ]; then
    LIB=$(find /usr/lib /usr/local/lib -name libmdbodbc.so 2>/dev/null | head -n 1 || true)
fi
if [ -z "$LIB" ] || [ ! -f "$LIB" ]; then
    echo "libmdbodbc.so not found; install odbc-mdbtools" >&2
    exit 1
fi

# build the shim with libmdbodbc.so as DT_NEEDED (kept by --no-as-needed,
# found at run time through the rpath), so that the driver manager's dlsym
# on the shim finds every function the shim does not define in libmdbodbc.so
DIR=$(dirname "$LIB")
SRC=$(cd "$(dirname "$0")" && pwd)/access_odbc_shim.c
mkdir -p "$(dirname "$SHIM")"
cc -shared -fPIC -O2 -o "$SHIM.tmp" "$SRC" \
    -Wl,--no-as-needed -L"$DIR" -l:libmdbodbc.so -Wl,-rpath,"$DIR" -Wl,--as-needed -ldl
mv -f "$SHIM.tmp" "$SHIM"

touch "$INI"
TMP=$(mktemp)
# copy the file without the old section (from its header to the next header)
awk -v hdr="[$NAME]" '
    /^[ \t]*\[/ { skip = ($0 == hdr) }
    !skip' "$INI" > "$TMP"
# make sure the new section starts on its own line
if [ -s "$TMP" ] && [ -n "$(tail -c 1 "$TMP")" ]; then echo >> "$TMP"; fi
cat >> "$TMP" <<INI
[$NAME]
Description=MDB Tools ODBC driver (read-only Access .mdb), via access_odbc_shim.c
Driver=$SHIM
FileUsage=1
INI
cat "$TMP" > "$INI"
rm -f "$TMP"
echo "registered [$NAME] -> $SHIM (over $LIB) in $INI"
