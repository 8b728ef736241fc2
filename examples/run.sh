#!/usr/bin/env bash
# Runs the example against the stand-ins: makes a socat pty pair for each instrument, starts the
# stand-ins on one end, runs the example on the other, then stops what it started.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/examples/Example" -v q -nologo >/dev/null
dotnet build "$root/stubs/InstrumentStub" -v q -nologo >/dev/null
stub="$root/stubs/InstrumentStub/bin/Debug/net10.0/InstrumentStub.dll"
dir=/tmp/glib-example
mkdir -p "$dir"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
for name in att os meter; do
    socat pty,raw,echo=0,link="$dir/$name" pty,raw,echo=0,link="$dir/$name-stub" & pids+=($!)
done
for name in att os meter; do
    while [ ! -e "$dir/$name-stub" ]; do sleep 0.1; done
done
dotnet "$stub" wg3020 "$dir/att-stub" & pids+=($!)
dotnet "$stub" wg3023 "$dir/os-stub" & pids+=($!)
dotnet "$stub" basic-gen "$dir/meter-stub" -12.5 & pids+=($!)
sleep 1
cd "$dir"
dotnet "$root/examples/Example/bin/Debug/net10.0/Example.dll"
