# Sourced by stubs/start, stubs/test and .ci/run: builds the stand-ins of stubs/ into stubs/build and
# sets the Windows environment that OptiCare PC reads, for Mono on Linux.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
B=$STUBS/build
mkdir -p "$B/bin" "$B/mono"
newer() { [ ! -e "$1" ] || [ -n "$(find "${@:2}" -newer "$1" 2>/dev/null)" ]; }
newer "$B/libwin32.so" "$STUBS/win32.c" && gcc -shared -fPIC -O2 -o "$B/libwin32.so" "$STUBS/win32.c"
for n in psapi shell32 wintrust uxtheme; do ln -sf libwin32.so "$B/lib$n.so"; done
newer "$B/bin/reg.exe" "$STUBS/reg.cs" && mcs -nologo -out:"$B/bin/reg.exe" "$STUBS/reg.cs"
for n in schtasks.exe netsh.exe powershell.exe ipconfig.exe cmd.exe explorer.exe dfrgui.exe cleanmgr.exe \
         taskmgr.exe services.msc msinfo32.exe powercfg.cpl devmgmt.msc; do ln -sf "$STUBS/winprog" "$B/bin/$n"; done

export LD_PRELOAD="$B/libwin32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$B${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$B/mono${MONO_PATH:+:$MONO_PATH}"
export PATH="$B/bin:$PATH"
export MONO_IOMAP=all
# The Windows folders, where Mono's own special folders put them.
export LOCALAPPDATA="${XDG_DATA_HOME:-$HOME/.local/share}"
export APPDATA="${XDG_CONFIG_HOME:-$HOME/.config}"
export PROGRAMDATA=/usr/share
export TEMP="$LOCALAPPDATA/Temp" TMP="$LOCALAPPDATA/Temp"
export WINDIR="$LOCALAPPDATA/Windows"
mkdir -p "$TEMP" "$WINDIR/Temp"
newer "$B/mono/System.Management.dll" "$STUBS/wmi.cs" && mcs -nologo -target:library -out:"$B/mono/System.Management.dll" "$STUBS/wmi.cs"
mkdir -p "$B/Kaspersky"; ln -sf "$STUBS/avp.com" "$B/Kaspersky/avp.com"; ln -sf "$STUBS/winprog" "$B/Kaspersky/avpui.exe"
export WMI_STANDIN_DATA="${WMI_STANDIN_DATA:-$LOCALAPPDATA/WMI}"
newer "$B/bin/netstandin.exe" "$STUBS/netstandin.cs" && mcs -nologo -out:"$B/bin/netstandin.exe" "$STUBS/netstandin.cs"
# Starts the speed-test server and the DNS resolver on loopback and points the program's settings at
# them (the DNS stand-in listens on port 53, which needs root).
standins() {
  mono "$B/bin/netstandin.exe" 127.0.0.1:8787 127.0.0.2 127.0.0.3 127.0.0.4 127.0.0.5 "$@" &
  export OPTICARE_SPEED_URL=http://127.0.0.1:8787 OPTICARE_DNS="127.0.0.2;127.0.0.3;127.0.0.4;127.0.0.5"
}
