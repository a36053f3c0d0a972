#!/usr/bin/env bash
# Builds author_share.exe and runs it with mono as a caller would, one test a job, on its own Xvfb and
# openbox, driving the share sheet with xdotool.
set -u
cd "$(dirname "$0")/.."
dotnet build -o bin >/dev/null || { echo "build failed"; exit 1; }
tmp=$(mktemp -d)
Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$tmp/display" >/dev/null 2>&1 & xvfb=$!
until [ -s "$tmp/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$tmp/display")
openbox >/dev/null 2>&1 & wm=$!
trap 'kill $wm $xvfb; rm -rf "$tmp"' EXIT
sleep 1
echo text > "$tmp/a.txt"
passed=0 failed=0
check() { # NAME COMMAND...
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
start() { # ARGS...: starts the program as a caller does
    timeout 150 mono bin/author_share.exe "$@" >"$tmp/out" 2>"$tmp/err" & pid=$! since=$(date +%s%3N)
}
finish() { # waits for the program: its exit code in $rc, whole seconds since $since in $took
    wait $pid; rc=$?
    took=$((($(date +%s%3N) - since) / 1000))
}
sheet() { # NAME: the share sheet named NAME comes to the front
    xdotool search --sync --onlyvisible --name "^$1\$" >/dev/null; sleep 2
    test "$(xdotool getactivewindow getwindowname)" = "$1"
}
stands_at() { # NAME X Y: a window named NAME stands at X,Y
    for w in $(xdotool search --onlyvisible --name "^$1\$"); do xdotool getwindowgeometry $w; done | grep -q "Position: $2,$3 "
}

start "$tmp/a.txt" Report 300 200
check "pick: sheet named Report" sheet Report
check "pick: window at 300,200" stands_at Report 300 200
xdotool type Mail; xdotool key Return; since=$(date +%s%3N)
finish
check "pick: exit 0 20 s later, got $rc after $took s" test $rc = 0 -a $took -ge 19 -a $took -le 25
check "pick: stdout" test "$(cat "$tmp/out")" = "chosen Mail"

start "$tmp/a.txt"
check "defaults: sheet named a.txt" sheet a.txt
check "defaults: window at the working area's centre" stands_at "" 512 384
xdotool key Escape; since=$(date +%s%3N)
finish
check "dismiss: exit 3 1.5 s later, got $rc after $took s" test $rc = 3 -a $took -ge 1 -a $took -le 5

start "$tmp/a.txt"; finish
check "cap: exit 3 after two minutes, got $rc after $took s" test $rc = 3 -a $took -ge 100

start; finish
check "no arguments: exit 2, got $rc" test $rc = 2
start "$tmp/missing.txt"; finish
check "missing file: exit 2, got $rc" test $rc = 2
check "missing file: message on stderr" grep -q missing.txt "$tmp/err"

echo "$passed passed, $failed failed"
[ $failed = 0 ]
