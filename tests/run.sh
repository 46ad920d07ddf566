#!/usr/bin/env bash
# Runs the built setup and launcher under Mono as a scripted check or a player would, through the
# setup's headless modes, and checks exit codes, written messages and what is left on disk.
set -u
cd "$(dirname "$0")/.."
setup=$PWD/TelvedexSetup/bin/Release/net48/TelvedexSetup.exe
work=$(cd "$(mktemp -d)" && pwd -P); trap 'rm -rf "$work"' EXIT
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
listing() { (cd "$1" && find . -type d && find . -type f -exec sha256sum {} +) | sort; }
install() { mono "$setup" --test-install "$1"; rc=$?; }
migrate() { mono "$setup" --test-migrate "$1" "$2"; rc=$?; }
fresh() { cp -r "$work/installed" "$1"; }

# Install
dir=$work/client; install "$dir"
check "install: a fresh folder is extracted and verified" '[ $rc = 0 ] && grep -q "^PASS" "$dir.verified.txt" && [ -f "$dir/DordeRel.exe" ] && [ -f "$dir/Telvedex.ico" ] && [ -f "$dir/bin/client.exe" ] && [ -f "$dir/TELVEDEX-SHA256SUMS.txt" ]'
cp -r "$dir" "$work/installed"
rm "$dir.verified.txt"; install "$dir"
check "install: a rerun on the same folder verifies and passes" '[ $rc = 0 ] && grep -q "^PASS" "$dir.verified.txt"'
echo changed >> "$dir/bin/client.exe"; install "$dir"
check "install: a changed file fails the rerun and is named" '[ $rc = 1 ] && grep -q "Client checksum failed: bin/client.exe" "$dir.error.txt"'

# Settings copy from a previous client folder
src=$work/previous; mkdir -p "$src/conf" "$src/characterdata/hero" "$src/minimap"
echo '{"fps":60}' > "$src/conf/clientoptions.json"; echo hotkeys > "$src/characterdata/hero/hotkeys.json"; echo map > "$src/minimap/0.map"
before=$(listing "$src")
t=$work/m1; fresh "$t"; migrate "$src" "$t"
check "migrate: options, characterdata and minimap copied, source unchanged" '[ $rc = 0 ] && grep -q "Hotkeys, settings and minimap copied" "$t.migration.txt" && cmp -s "$src/conf/clientoptions.json" "$t/conf/clientoptions.json" && diff -r "$src/characterdata" "$t/characterdata" && diff -r "$src/minimap" "$t/minimap" && grep -q "Copied settings from: $src" "$t/SETTINGS-IMPORT.txt" && [ "$(listing "$src")" = "$before" ]'
mkdir -p "$work/noconf/characterdata"; t=$work/m2; fresh "$t"; migrate "$work/noconf" "$t"
check "migrate: a source without conf/clientoptions.json is refused" '[ $rc = 1 ] && grep -q "containing conf/clientoptions.json" "$t.error.txt" && [ ! -e "$t/characterdata" ]'
t=$work/m3; fresh "$t"; mkdir "$t/conf"; echo '{}' > "$t/conf/clientoptions.json"; migrate "$src" "$t"
check "migrate: existing options in the client are preserved, nothing copied" '[ $rc = 0 ] && grep -q "Existing settings preserved" "$t.migration.txt" && [ "$(cat "$t/conf/clientoptions.json")" = "{}" ] && [ ! -e "$t/characterdata" ] && [ ! -e "$t/minimap" ]'
t=$work/m4; fresh "$t"; mkdir "$t/characterdata"; echo mine > "$t/characterdata/own"; was=$(listing "$t"); migrate "$src" "$t"
check "migrate: a client with player data is refused and left unchanged" '[ $rc = 1 ] && grep -q "already has player data" "$t.error.txt" && [ "$(listing "$t")" = "$was" ]'
t=$work/m5; fresh "$t"; migrate "" "$t"
check "migrate: no previous folder selected" '[ $rc = 0 ] && grep -qx "No previous settings selected." "$t.migration.txt"'

# Launcher
t=$work/run; fresh "$t"; mono "$t/DordeRel.exe" --check; present=$?
mv "$t/bin/client.exe" "$work/client.exe"; mono "$t/DordeRel.exe" --check; missing=$?; mv "$work/client.exe" "$t/bin/client.exe"
check "launcher: --check answers 0 with the client and 2 without, starting nothing" '[ $present = 0 ] && [ $missing = 2 ] && [ ! -e "$t/client-started.txt" ]'
mono "$t/DordeRel.exe"; rc=$?
for i in $(seq 100); do [ -s "$t/client-started.txt" ] && break; sleep 0.2; done
check "launcher: starts bin/client.exe with the client root as working directory" '[ $rc = 0 ] && [ "$(cat "$t/client-started.txt")" = "$t" ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
