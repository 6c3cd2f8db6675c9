#!/usr/bin/env bash
# Starts the program with its stand-ins (README): the vendor's service, WeChat's data and a
# signed-in YY on this machine, under Xvfb when there is no display.
#   VENDOR=stopped ./start.sh     start with the vendor stand-in not running
set -e
here=$(cd "$(dirname "$0")" && pwd)
app="$here/src/bin/Debug/net48/肆肆微信表情导YY.exe"
[ -f "$app" ] || dotnet build "$here/src" -nologo -v q
bash "$here/stubs/vendor/setup.sh"
[ -d "$HOME/xwechat_files/wxid_sample" ] || bash "$here/stubs/wechat/make-account.sh" wxid_sample
bash "$here/stubs/yy/make-account.sh"
if [ "$VENDOR" != stopped ]; then
    python3 "$here/stubs/vendor/server.py" & server=$!
    trap 'kill $server' EXIT
    sleep 1
fi
export MONO_IOMAP=all PATH="$here/stubs/bin:$PATH"
if [ -n "$DISPLAY" ]; then mono "$app" "$@"; else xvfb-run -a mono "$app" "$@"; fi
