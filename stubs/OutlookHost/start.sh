#!/bin/bash
# Starts the add-in in the Outlook host program (stubs/OutlookHost) over the sample mailbox, with the
# provider stand-in server (stubs/ProviderServer) answering for the LLM providers. Builds nothing:
# run `dotnet build stubs/OutlookHost/OutlookHost.csproj` and
# `dotnet build stubs/ProviderServer/ProviderServer.csproj` first.
# Usage: stubs/OutlookHost/start.sh [--microphone-wav FILE.wav] [OutlookHost options...]
#   --microphone-wav  the WAV file the stand-in microphone plays as its input
#   other options go to OutlookHost.exe (--mailbox, --messages, --deliver, --wait, --exit-after-messages)
# Page messages typed on stdin, one a line, go to the host as they come (see OutlookHost/Program.cs).
# Under X (DISPLAY set) the window opens there, else in a virtual display (xvfb-run).

here="$(cd "$(dirname "$0")" && pwd)"
stubs="$(dirname "$here")"

args=()
while [ $# -gt 0 ]; do
    if [ "$1" = "--microphone-wav" ] && [ $# -gt 1 ]; then
        export SKIPPER_AGENT_MICROPHONE_WAV="$(cd "$(dirname "$2")" && pwd)/$(basename "$2")"
        shift 2
    else
        args+=("$1")
        shift
    fi
done

serverOutput="$(mktemp)"
mono "$stubs/ProviderServer/bin/Debug/ProviderServer.exe" --port 0 --ignore-stdin > "$serverOutput" &
serverPid=$!
trap 'kill $serverPid 2>/dev/null; wait $serverPid 2>/dev/null; rm -f "$serverOutput"' EXIT
for _ in $(seq 1 100); do
    port="$(sed -n 's#^Listening on http://127.0.0.1:\([0-9]*\)/.*#\1#p' "$serverOutput")"
    [ -n "$port" ] && break
    kill -0 $serverPid 2>/dev/null || { echo "The provider server did not start." >&2; exit 1; }
    sleep 0.1
done
[ -n "$port" ] || { echo "The provider server did not print its port." >&2; exit 1; }
echo "Provider server: http://127.0.0.1:$port" >&2
export SKIPPER_AGENT_PROVIDER_ENDPOINT="http://127.0.0.1:$port"
# PowerShell (powershell.exe) and the Codex CLI from stubs/tools/install-tools.sh; codex asks the same server.
if [ -d "$stubs/tools/.local/bin" ]; then
    export PATH="$stubs/tools/.local/bin:$PATH"
    export CODEX_HOME="$(bash "$stubs/tools/codex-config.sh" "$port")" CODEX_STANDIN_API_KEY="${CODEX_STANDIN_API_KEY:-local}"
fi

host="$here/bin/Debug/OutlookHost.exe"
status=0
if [ -n "$DISPLAY" ]; then
    mono "$host" "${args[@]}" || status=$?
else
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$host" "${args[@]}" || status=$?
fi
exit $status
