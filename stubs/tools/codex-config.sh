#!/usr/bin/env bash
# Writes the Codex CLI's config so that `codex exec` asks the provider stand-in on 127.0.0.1:PORT
# (its Responses API, /v1/responses) instead of OpenAI, with no update check, telemetry or retry, and
# with a short base prompt in place of the model's own and without the permission, app,
# environment and skill notes that codex adds (their sample JSON would read as a reply template).
# Usage: bash stubs/tools/codex-config.sh PORT
# Then run codex with CODEX_HOME set to the folder this prints and CODEX_STANDIN_API_KEY set to
# any key (the stand-in refuses none unless started with --refuse-key).
set -euo pipefail
port="${1:?usage: codex-config.sh PORT}"
home="${CODEX_HOME:-$(cd "$(dirname "$0")" && pwd)/.local/codex-home}"
mkdir -p "$home"
echo "You are a helpful assistant. Answer the user's request." > "$home/instructions.md"
cat > "$home/config.toml" <<EOF
model_provider = "standin"
model_instructions_file = "$home/instructions.md"
check_for_update_on_startup = false
include_permissions_instructions = false
include_apps_instructions = false
include_environment_context = false

[analytics]
enabled = false

[feedback]
enabled = false

[features]
plugins = false

[skills]
include_instructions = false

[model_providers.standin]
name = "Provider stand-in"
base_url = "http://127.0.0.1:$port/v1"
env_key = "CODEX_STANDIN_API_KEY"
wire_api = "responses"
request_max_retries = 0
stream_max_retries = 0
EOF
echo "$home"
