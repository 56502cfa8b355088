#!/usr/bin/env bash
# Builds both programs into bin/ and runs each job as a user runs it: under mono, with the adb
# stand-in in stubs/, on a display (Xvfb when none is set). Prints a line a test, then "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" bash "$0" "$@"
dotnet build -nologo -v q || exit 1
root=$PWD
utility="$root/bin/Meter USB Connection.exe"
wizard="$root/bin/Meter USB Setup.exe"
adb="$root/stubs/platform-tools/adb.exe"
export ANDROID_HOME="$root/stubs"
passed=0 failed=0

# Each test has a home of its own, where settings.xml, connection.log, Mono's registry and the
# stand-in's devices, forwards and launches are kept.
fresh() {
    T=$(mktemp -d)
    export HOME=$T XDG_DATA_HOME=$T/data ADB_STUB_DIR=$T/adb
    S="$T/data/DRAVINOR/Meter USB Connection"
    mkdir -p "$ADB_STUB_DIR" "$S"
    pids=()
}
plug() { echo "$*" > "$ADB_STUB_DIR/devices"; }
save() { echo "<connection adb=\"$adb\" $* />" > "$T/new.xml" && mv "$T/new.xml" "$S/settings.xml"; }
has() { grep -qF -- "$2" "$1" 2>/dev/null; }
count() { grep -cF -- "$2" "$1" 2>/dev/null; }
within() { for _ in $(seq 40); do "$@" && return 0; sleep 0.5; done; return 1; }
window() { W=$(xdotool search --onlyvisible --name "^$1\$" | head -1); [ -n "$W" ]; }
click() { xdotool mousemove --window "$W" "$1" "$2" click 1; }
expect() { what=$1; shift; "$@" || { why=$what; return 1; }; }
run() {
    fresh; why=""
    if "$1"; then echo "PASS $1"; passed=$((passed + 1)); else echo "FAIL $1: $why"; failed=$((failed + 1)); fi
    for p in "${pids[@]}"; do kill $(pgrep -P "$p") "$p" 2>/dev/null; wait "$p" 2>/dev/null; done
    rm -rf "$T"
}

self_test() {
    mono "$utility" --self-test "$T/report"
    expect "exit code $?" [ $? -eq 0 ] && expect "report: $(cat "$T/report" 2>/dev/null)" grep -q '^PASS' "$T/report"
}

check_emulator() {
    plug "emulator-5554 device sdk_gphone64 com.garlaro.meter.android.pro"
    mono "$utility" --check-emulator "$adb" emulator-5554 18765 "$T/out" 2>/dev/null
    expect "exit code $?" [ $? -eq 0 ] &&
    expect "not ready" has "$T/out" "USB bridge ready — emulator-5554 — PC port 18765" &&
    expect "no forward" has "$ADB_STUB_DIR/forwards" "emulator-5554 tcp:18765 tcp:18765" &&
    expect "no launch" has "$ADB_STUB_DIR/launches" "emulator-5554 com.garlaro.meter.android.pro/com.garlaro.meter.android.MainActivity" || return 1
    mono "$utility" --check-emulator "$adb" emulator-5556 18765 "$T/out" 2>/dev/null
    expect "absent serial: exit code $?" [ $? -eq 1 ] && expect "absent serial: $(cat "$T/out")" has "$T/out" "No USB tablet detected"
}

connection_window() {
    local log="$S/connection.log" launches="$ADB_STUB_DIR/launches" run="$T/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"
    plug "TAB1 device Tab_S8 com.garlaro.meter.android.free com.garlaro.meter.android.pro"
    # Saved without an adb path: the one found is saved, so later polls do not reconnect and reopen the app.
    echo '<connection adb="" port="18800" edition="free" />' > "$S/settings.xml"
    mono "$utility" >"$T/out" 2>&1 & pids+=($!)
    expect "not ready on 18800" within has "$log" "USB bridge ready — TAB1 — PC port 18800" &&
    expect "no forward" has "$ADB_STUB_DIR/forwards" "TAB1 tcp:18800 tcp:18765" &&
    expect "found adb not saved" within has "$S/settings.xml" "adb=\"$adb\"" && sleep 5 &&
    expect "launches of free: $(count "$launches" android.free/)" [ "$(count "$launches" android.free/)" = 1 ] &&
    expect "no window" window "DRAVINORMeter USB Connection" || return 1
    # Rewritten from outside, with a port above the range and an unknown edition.
    save 'port="70000" edition="gold"'
    expect "rewrite not picked up, or port not clamped" within has "$log" "PC port 65535" &&
    expect "unknown edition did not open pro" has "$launches" android.pro/ || return 1
    local n; n=$(count "$launches" TAB1)
    reconnect() { click 540 282; sleep 1; [ "$(count "$launches" TAB1)" -gt "$n" ]; }
    expect "Reconnect now did not open the app" within reconnect &&
    expect "Reconnect now opened the app twice" [ "$(count "$launches" TAB1)" = $((n + 1)) ] || return 1
    click 30 279
    expect "no Run value" within has "$run" "&quot;$utility&quot; --tray" || return 1
    click 30 279
    expect "Run value not removed" within eval '! has "$run" NorriTo' || return 1
    plug ""
    expect "unplug not logged" within has "$log" "No USB tablet detected" || return 1
    click 30 245
    expect "pause not saved" within has "$S/settings.xml" 'automatic="false"' &&
    expect "pause not logged" within has "$log" "Automatic connection paused"
}

open_wizard() {
    mono "$wizard" >"$T/out" 2>&1 & wizard_pid=$!; pids+=($wizard_pid)
    # The stand-in rewrites its forwards file at every call: detection has run.
    expect "no window" within window "Meter - USB setup" &&
    expect "no detection on show" within test -f "$ADB_STUB_DIR/forwards" && sleep 2
}

setup_wizard() {
    plug "TAB1 device Tab_S8 com.garlaro.meter.android.free"
    open_wizard || return 1
    click 150 402; xdotool key Home Return
    click 630 402
    expect "settings not saved" within has "$S/settings.xml" 'serial="TAB1" edition="free"' &&
    expect "utility not started with --tray" within eval 'pgrep -P "$wizard_pid" -f -- "Meter USB Connection.exe --tray" >/dev/null' &&
    expect "utility not ready" within has "$S/connection.log" "USB bridge ready — TAB1 — PC port 18765"
}

setup_wizard_without_device() {
    open_wizard || return 1
    click 630 402
    sleep 3
    expect "settings saved" [ ! -e "$S/settings.xml" ]
}

render() {
    mono "$wizard" --render "$T/wizard.png" 2>/dev/null
    expect "exit code $?" [ $? -eq 0 ] || return 1
    local size; size=$(identify -format "%m %w %h" "$T/wizard.png")
    set -- $size
    [ "$1" = PNG ] && [ "$2" -ge 740 ] && [ "$3" -ge 590 ]
    expect "picture: $size" [ $? -eq 0 ]
}

for t in self_test check_emulator connection_window setup_wizard setup_wizard_without_device render; do run $t; done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
