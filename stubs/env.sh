#!/bin/sh
# Runs a command with the stand-ins of stubs/ in place of what Windows provides:
# user32, advapi32 (LD_LIBRARY_PATH), kernel32 (LD_PRELOAD), UI Automation (MONO_PATH), explorer/regedit/chrome/wscript (PATH).
here=$(cd "$(dirname "$0")" && pwd)
export LD_LIBRARY_PATH="$here/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$here/out/libkernel32.so"
export MONO_PATH="$here/out"
export PATH="$here/bin:$PATH"
export MONO_IOMAP=all
# Mono's X input method path loses key presses made with Super (the Windows key) held
export MONO_WINFORMS_XIM_STYLE=disabled
exec "$@"
