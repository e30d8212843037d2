#!/usr/bin/env bash
# Installs the command-line tools the add-in starts, into stubs/tools/.local/ (git-ignored):
#   .local/bin/codex           the Codex CLI (npm @openai/codex), answered by the provider stand-in
#                              once codex-config.sh has written its config; the package's native
#                              binary itself, not its node launcher, so that ending the process
#                              (Process.Kill) ends codex and leaves no child behind
#   .local/bin/powershell.exe  PowerShell (dotnet tool PowerShell), the engine PowerShellCommandRunner starts
#   .local/bin/taskkill.exe    stubs/tools/taskkill.exe, which that runner starts to end a command's process tree
# Put .local/bin on PATH before starting the add-in. Runs again without change once installed.
# Usage: bash stubs/tools/install-tools.sh
set -euo pipefail
tools="$(cd "$(dirname "$0")" && pwd)/.local"
codex_version=0.171.0
powershell_version=7.6.10
mkdir -p "$tools/bin"

if [ "$("$tools/codex/node_modules/.bin/codex" --version 2>/dev/null)" != "codex-cli $codex_version" ]; then
  npm install --silent --no-audit --no-fund --prefix "$tools/codex" "@openai/codex@$codex_version" >/dev/null
fi
native=("$tools"/codex/node_modules/@openai/codex-linux-*/vendor/*/bin/codex)
ln -sfn "../${native[0]#"$tools"/}" "$tools/bin/codex"

if ! dotnet tool list --tool-path "$tools/pwsh" 2>/dev/null | grep -qi "^powershell *$powershell_version "; then
  rm -rf "$tools/pwsh"
  dotnet tool install --tool-path "$tools/pwsh" PowerShell --version "$powershell_version" >/dev/null
fi
ln -sfn ../pwsh/pwsh "$tools/bin/powershell.exe"
ln -sfn ../../taskkill.exe "$tools/bin/taskkill.exe"

echo "Installed in $tools/bin: $(cd "$tools/bin" && echo *)"
