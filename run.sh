#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds every project and runs the tests under Xvfb.
# ./run.sh start  builds, serves the sample client from the stub patch host on 127.0.0.1:8787 and starts
#                 the launcher from its own run folder (.run/launcher), which it patches.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN_DIR=$ROOT/.run
PORT=8787
CONFIG=Release
PROJECTS=(
  stubs/WebView2/WebView2.csproj
  stubs/PatchServer/PatchServer.csproj
  stubs/WelleNixClient/WelleNixClient.csproj
  src/WelleNix.csproj
  tests/WelleNix.Tests/WelleNix.Tests.csproj
)

install_missing() {
  if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth
  fi
}

build() {
  for project in "${PROJECTS[@]}"; do
    dotnet build "$project" -c "$CONFIG" -nologo -v quiet
  done
}

run_tests() {
  local packages runner out results status=0
  packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
  runner=$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
  out=tests/WelleNix.Tests/bin/$CONFIG/net48
  results=$RUN_DIR/test-results.xml
  mkdir -p "$RUN_DIR"
  rm -f "$results"
  xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" "$out/WelleNix.Tests.dll" -noshadow -xml "$results" || status=$?
  [ -f "$results" ] || { echo "tests: no results written"; return 1; }
  python3 - "$results" <<'PY'
import sys, xml.etree.ElementTree as ET
runs = ET.parse(sys.argv[1]).getroot().findall('assembly')
passed = sum(int(a.get('passed')) for a in runs)
failed = sum(int(a.get('failed')) + int(a.get('errors', '0')) for a in runs)
print(f'tests: {passed} passed, {failed} failed')
PY
  return "$status"
}

# Runs the launcher and waits for any launcher it restarts (self-update), so the display and the patch host
# stay up until the last one closes.
launcher() {
  local exe=$RUN_DIR/launcher/WelleNix.exe
  (cd "$RUN_DIR/launcher" && mono "$exe" "$@") || true
  while pgrep -f "$exe" >/dev/null; do sleep 1; done
}

start() {
  build
  # Both folders are kept between starts (rm -rf .run starts over): the installed client, the saved
  # settings and whatever was changed in the host's content stay.
  [ -d "$RUN_DIR/host" ] || { mkdir -p "$RUN_DIR"; cp -r stubs/PatchServer/sample "$RUN_DIR/host"; }
  cp stubs/WelleNixClient/bin/$CONFIG/net48/WelleNixClient.exe "$RUN_DIR/host/client/"
  mkdir -p "$RUN_DIR/launcher"
  cp -r src/bin/$CONFIG/net48/. "$RUN_DIR/launcher/"
  [ -f "$RUN_DIR/launcher/settings.json" ] ||
    printf '{\n  "ManifestUrl": "http://127.0.0.1:%s/patch/manifest.json"\n}\n' "$PORT" > "$RUN_DIR/launcher/settings.json"

  mono stubs/PatchServer/bin/$CONFIG/net48/PatchServer.exe "$RUN_DIR/host" "$PORT" > "$RUN_DIR/patch-host.log" 2>&1 &
  HOST_PID=$!
  trap 'kill $HOST_PID 2>/dev/null || true' EXIT
  for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break
    kill -0 $HOST_PID 2>/dev/null || { cat "$RUN_DIR/patch-host.log"; exit 1; }
    sleep 0.2
  done
  echo "Patch host on http://127.0.0.1:$PORT/patch/ (log: $RUN_DIR/patch-host.log); launcher in $RUN_DIR/launcher"

  if [ -n "${DISPLAY:-}" ]; then
    launcher "$@"
  else
    xvfb-run -a -s "-screen 0 1280x800x24" "$0" _launcher "$@"
  fi
}

case "${1:-}" in
  test) install_missing; build; run_tests ;;
  start) shift; install_missing; start "$@" ;;
  _launcher) shift; launcher "$@" ;;
  *) echo "usage: ./run.sh test | ./run.sh start [launcher arguments]" >&2; exit 2 ;;
esac
