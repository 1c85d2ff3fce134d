#!/usr/bin/env bash
# Runs startapp.exe under Mono and Xvfb as a user would, against a python3 http.server on 127.0.0.1.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -c Release -v q -nologo || exit 1
exe=$PWD/src/bin/Release/net48/startapp.exe
title="系统信息提示..."
work=$(mktemp -d)
freePort() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
display=99
while [ -e /tmp/.X$display-lock ]; do display=$((display + 1)); done
Xvfb :$display -screen 0 1024x768x24 >/dev/null 2>&1 & xvfb=$!
export DISPLAY=:$display
port=$(freePort)
mkdir "$work/site"
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$work/site" >/dev/null 2>"$work/server.log" & server=$!
trap 'kill $xvfb $server 2>/dev/null; rm -rf "$work"' EXIT
url=http://127.0.0.1:$port
sleep 1
passed=0; failed=0

check() # check 描述 命令...
{
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

# 新建程序目录 $work/$1：startapp.exe、config.ini、version.ini 与替身程序 prog.sh（把参数写入 ran）
layout()
{
    app=$work/$1
    mkdir "$app"
    cp "$exe" "$app/"
    printf 'url_version=%s/version_server.ini\n' "$url" > "$app/config.ini"
    : > "$app/version.ini"
    printf '#!/bin/sh\necho "$*" > "$(dirname "$0")/ran"\n' > "$app/prog.sh"
    chmod +x "$app/prog.sh"
    : > "$work/server.log"
}

# 运行 startapp.exe，对每个提示框按回车并计数 boxes
run()
{
    mono "$app/startapp.exe" "$@" & local pid=$! w tries=0
    boxes=0
    while kill -0 $pid 2>/dev/null && [ $tries -lt 300 ]; do
        for w in $(xdotool search --onlyvisible --name '' 2>/dev/null); do
            if [ "$(xdotool getwindowname "$w" 2>/dev/null)" = "$title" ]; then
                boxes=$((boxes + 1))
                xdotool key --window "$w" Return 2>/dev/null
                while xdotool search --onlyvisible --name '' 2>/dev/null | grep -qx "$w"; do sleep 0.1; done
            fi
        done
        sleep 0.2; tries=$((tries + 1))
    done
    kill $pid 2>/dev/null
    for tries in 1 2 3 4 5 6 7 8 9 10; do [ -e "$app/ran" ] && break; sleep 0.3; done
}

ranWithStart() { [ "$(cat "$app/ran" 2>/dev/null)" = start ]; }
fetched() { grep -q "GET /$1 " "$work/server.log"; }

# 更新并启动
layout update
printf 'a.txt=1.0\nb.txt=2.0\nd.txt=1.9\n' > "$app/version.ini"
echo old-a > "$app/a.txt"; echo old-b > "$app/b.txt"
printf 'url_download=%s/\nstart_exe=prog.sh\na.txt=1.1\nb.txt=2.0\nc.txt=1.0\nd.txt=1.10\n../x.txt=1.0\n' "$url" > "$work/site/version_server.ini"
for f in a.txt b.txt c.txt d.txt x.txt url_download start_exe; do echo "new-$f" > "$work/site/$f"; done
run prog.sh
check "update: no message box" [ $boxes = 0 ]
check "update: newer a.txt replaced" grep -qx new-a.txt "$app/a.txt"
check "update: equal b.txt kept and not fetched" eval 'grep -qx old-b "$app/b.txt" && ! fetched b.txt'
check "update: c.txt only on the server fetched" grep -qx new-c.txt "$app/c.txt"
check "update: d.txt 1.10 is newer than 1.9 and fetched" grep -qx new-d.txt "$app/d.txt"
check "update: ../x.txt not written" eval '[ ! -e "$work/x.txt" ] && ! fetched x.txt'
check "update: url_download and start_exe not fetched" eval '! fetched url_download && ! fetched start_exe'
check "update: version.ini equals version_server.ini" cmp -s "$app/version.ini" "$work/site/version_server.ini"
check "update: program ran with start" ranWithStart

# 缺少参数
layout noargument
run
check "no argument: one message box" [ $boxes = 1 ]
check "no argument: nothing starts" [ ! -e "$app/ran" ]
layout noprogram
run missing.sh
check "program missing: a message box" [ $boxes = 1 ]

# 配置错误
layout noconfig
rm "$app/config.ini"
run prog.sh
check "config.ini missing: a message box, nothing fetched, program starts" eval '[ $boxes = 1 ] && [ ! -s "$work/server.log" ] && ranWithStart'
layout nourlversion
echo other=1 > "$app/config.ini"
run prog.sh
check "config.ini without url_version: a message box, program starts" eval '[ $boxes = 1 ] && ranWithStart'

# 下载错误
layout unreachable
printf 'url_version=http://127.0.0.1:%s/version_server.ini\n' "$(freePort)" > "$app/config.ini"
echo a.txt=1.0 > "$app/version.ini"
run prog.sh
check "server unreachable: message boxes, version.ini unchanged, program starts" eval '[ $boxes -ge 1 ] && [ "$(cat "$app/version.ini")" = a.txt=1.0 ] && ranWithStart'
layout missingfile
printf 'url_download=%s/\nmissing.txt=1.0\n' "$url" > "$work/site/version_server.ini"
run prog.sh
check "file missing on the server: a message box, version.ini not replaced, program starts" eval '[ $boxes -ge 1 ] && [ ! -s "$app/version.ini" ] && ranWithStart'
layout repeatedkey
printf 'url_download=%s/\na.txt=1.0\na.txt=1.1\n' "$url" > "$work/site/version_server.ini"
run prog.sh
check "version_server.ini with a repeated key: a message box, version.ini not replaced, program starts" eval '[ $boxes = 1 ] && [ ! -s "$app/version.ini" ] && ranWithStart'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
