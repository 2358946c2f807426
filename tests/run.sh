#!/bin/bash
# Drives the built bootstrap as a user does, once per job and error path; run by `make test`.
E=$(pwd)/build/SierraGameCompiler.Bootstrap.exe
T=$(mktemp -d); trap 'rm -rf "$T"' EXIT
export XDG_DATA_HOME=$T/data
# Without a display a failed start exits at once instead of waiting on its message box.
unset DISPLAY
HASH=$(sha256sum build/desktop-payload.zip | cut -d' ' -f1)
CACHE="$T/data/JalveTo Software/Desktop Applications/sierra-game-compiler/$HASH"
passed=0 failed=0
# run ARGS...: runs the exe, keeping standard output, standard error and the exit code.
run() { mono "$E" "$@" >"$T/out" 2>"$T/err"; rc=$?; out=$(cat "$T/out"); err=$(cat "$T/err"); }
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1 (rc=$rc out=$out err=$err)"; fi; }

run --bootstrap-verify
check "verify" '[ $rc = 0 ] && [[ $out == *\"ok\":true* && $out == *\"files\":1,* && $out == *\"sha256\":\"$HASH\"* ]]'

cd "$T" && run --bootstrap-extract new && cd - >/dev/null
check "extract into a new folder" '[ $rc = 0 ] && [[ $out == *\"folder\":\"$T/new\"* ]] && cmp -s "$T/new/SierraGameCompiler.exe" build/payload/SierraGameCompiler.exe'

run --bootstrap-extract "$T/new"
check "extract refuses an existing folder" '[ $rc = 1 ] && [ "$err" = "Choose a new application extraction folder." ]'

run --bootstrap-verify-folder "$T/new"
check "verify-folder passes an untouched extraction" '[ $rc = 0 ] && [[ $out == *\"ok\":true* ]]'

cp -r "$T/new" "$T/extra" && touch "$T/extra/notes.txt" && echo x >> "$T/new/SierraGameCompiler.exe"
run --bootstrap-verify-folder "$T/new"; changed="$rc $err"
run --bootstrap-verify-folder "$T/extra"
check "verify-folder refuses a changed or extra file" '[ "$changed" = "1 An application file changed or is missing: SierraGameCompiler.exe" ] && [ $rc = 1 ] && [ "$err" = "Unexpected cached application file." ]'

run --bootstrap-unknown; unknown="$rc $err"
run --bootstrap-verify extra
check "unknown command or count starts nothing" '[ "$unknown" = "1 Unknown application verification command." ] && [ $rc = 1 ] && [ "$err" = "Unknown application verification command." ] && [ ! -e "$T/data" ]'

run "two words" 'say "hi"' 'C:\dir\' 'a\\"b' "" last
check "start relays the arguments intact" '[ $rc = 0 ] && [ "$out" = "$(printf "%s\n" "two words" "say \"hi\"" "C:\\dir\\" "a\\\\\"b" "" last)" ] && [ -f "$CACHE/SierraGameCompiler.exe" ]'

inode=$(stat -c %i "$CACHE"); run again
check "a later start reuses the cache" '[ $rc = 0 ] && [ "$out" = again ] && [ "$(stat -c %i "$CACHE")" = $inode ] && [ $(ls -A "$CACHE/.." | wc -l) = 1 ]'

for i in 1 2 3 4 5 6 7 8; do XDG_DATA_HOME=$T/race mono "$E" race >/dev/null 2>&1 & done; rc=0; for p in $(jobs -p); do wait $p || rc=$?; done
check "racing first starts all run and leave only the cache" '[ $rc = 0 ] && [ "$(ls -A "$T/race/JalveTo Software/Desktop Applications/sierra-game-compiler")" = $HASH ]'

run
check "start relays the exit code and standard error" '[ $rc = 2 ] && [ -z "$out" ] && [[ $err == usage:* ]]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
