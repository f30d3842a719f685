#!/usr/bin/env bash
# Builds SoldaNex, its updater and the stand-ins, then
#   bash run.sh test                  runs the tests under Mono (HOME is a temporary folder)
#   bash run.sh start [backend args]  starts the backend stand-in and the Revit stand-in on the sample
#                                     model; backend args such as: --addin 9.9.9 <folder>
# Needs the dotnet SDK, mono and Debian's libpython3.11 (.ci/run installs what is missing).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build SoldaNex.sln -nologo -v q -clp:NoSummary\;ErrorsOnly

# The add-in expects an embedded Python laid out as on Windows (Lib holding the standard library),
# named by python_dir.txt beside SoldaNex.dll, as its installer leaves it.
mkdir -p .run/python
ln -sfn /usr/lib/python3.11 .run/python/Lib
PYTHONNET_PYDLL=$(ldconfig -p | awk '!lib && /libpython3\.11\.so\.1\.0/ {lib = $NF} END {print lib}')
[ -n "$PYTHONNET_PYDLL" ] || { echo "libpython3.11.so.1.0 not found: apt-get install libpython3.11" >&2; exit 1; }
export PYTHONNET_PYDLL

case "${1:-test}" in
  test)
    out=tests/SoldaNex.Tests/bin/Debug/net48
    echo "$root/.run/python" > "$out/python_dir.txt"
    runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
    # Config, logs and update staging stay out of the user's own home.
    HOME=$(mktemp -d)
    export HOME
    mono "$runner" "$out/SoldaNex.Tests.dll" -parallel none -noshadow
    ;;
  start)
    shift
    out=stubs/RevitHost/bin/Debug/net48
    echo "$root/.run/python" > "$out/python_dir.txt"
    port=${BACKEND_PORT:-5000}
    mono stubs/Backend/bin/Debug/net48/Backend.exe --port "$port" "$@" &
    backend=$!
    trap 'kill $backend 2>/dev/null' EXIT
    export SOLDANEX_BACKEND_URL="http://localhost:$port"
    mono "$out/RevitHost.exe" stubs/RevitHost/sample-model.json
    ;;
  *)
    echo "usage: bash run.sh test | start [backend args]" >&2
    exit 2
    ;;
esac
