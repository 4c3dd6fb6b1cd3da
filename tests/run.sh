#!/usr/bin/env bash
# The README's test command: builds the launcher (and with it the app), then, under Xvfb and
# through the launcher as a user starts it, runs the self-test with the sample screenshot
# tests/chat.png and the UI test; then --image-test on the unpacked app. Reads the files they leave.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Launcher/Launcher.csproj -c Release -nologo -v quiet || exit 1
app="${XDG_DATA_HOME:-$HOME/.local/share}/DotaChatTranslator/app-$(sha256sum Launcher/obj/payload.zip | cut -c1-16 | tr a-f A-F)"
sample="Киси-киси, мяу-мяу. Киси-киси, мя-мя-мяу"
passed=0 failed=0
check() { if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi; }
run() { timeout 300 xvfb-run -a mono "$@"; }

rm -f "$app/self-test.txt" "$app/overlay-test.txt" "$app/image-test.txt" "$app/gsi-setup-result.txt"
# Given two mode flags, the launcher passes on only --self-test.
DOTA_CHAT_TEST_IMAGE="$PWD/tests/chat.png" run Launcher/bin/Release/net48/Launcher.exe --ui-test --self-test; code=$?
cat "$app/self-test.txt"
check "self-test through the launcher exits 0" test "$code" = 0
check "app unpacked into $app" test -f "$app/.ready"
check "supplied image read, no SKIP" eval 'grep -qx "PASS supplied image OCR: $sample" "$app/self-test.txt" && ! grep -q SKIP "$app/self-test.txt"'

ready=$(stat -c %y "$app/.ready")
run Launcher/bin/Release/net48/Launcher.exe --ui-test; code=$?
check "UI test ends by itself with 0" test "$code" = 0
check "UI test pictures and report" eval 'for f in ui-test.png developer-test.png support-test.png ocr-help-1.png ocr-help-2.png overlay-test.png overlay-test.txt; do test -s "$app/$f" || exit 1; done'
check "overlay smoke test all PASS" eval 'cat "$app/overlay-test.txt" && ! grep -qv "^PASS " "$app/overlay-test.txt"'
check "second start reuses the unpacked app" test "$ready" = "$(stat -c %y "$app/.ready")"

run "$app/DotaChatTranslator.exe" --image-test tests/chat.png; code=$?
check "--image-test reads the Russian line" eval 'test "$code" = 0 && grep -q "$sample" "$app/image-test.txt"'
run "$app/DotaChatTranslator.exe" --image-test tests/missing.png; code=$?
check "--image-test on a missing file returns 1 with the error" eval 'test "$code" = 1 && grep -q Exception "$app/image-test.txt"'

# An empty home holds neither Steam's key nor saved settings, so no game folder is found.
home=$(mktemp -d)
HOME="$home" XDG_DATA_HOME="$home" run "$app/DotaChatTranslator.exe" --setup-gsi; code=$?
check "--setup-gsi without the game returns 1 with the reason" eval 'test "$code" = 1 && grep -q "dota 2 beta" "$app/gsi-setup-result.txt"'
rm -rf "$home"

echo "$passed passed, $failed failed"
test "$failed" = 0
