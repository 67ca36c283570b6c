#!/usr/bin/env bash
# The start command: builds once, then runs the licence stand-in (port 12112) and the Stripe
# stand-in (12111) in the background and the Jellyfin stand-in with the plugin (8096) in the
# foreground, all on 127.0.0.1, with CASHIER_LICENSE_API at the licence stand-in. The background
# ones stop when it exits. Extra arguments go to the Jellyfin stand-in (e.g. --data DIR; default
# ./.data). LICENSE_PORT, STRIPE_PORT and JELLYFIN_PORT change the ports.
set -euo pipefail
cd "$(dirname "$0")/.."
license=${LICENSE_PORT:-12112} stripe=${STRIPE_PORT:-12111} jellyfin=${JELLYFIN_PORT:-8096}
out=bin/Debug/net10.0

for project in Licensing/LicensingStub Stripe/StripeStub Jellyfin/JellyfinStub; do
  dotnet build "stubs/$project.csproj" --nologo -v q
done

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet "stubs/Licensing/$out/LicensingStub.dll" --urls "http://127.0.0.1:$license" & pids+=($!)
dotnet "stubs/Stripe/$out/StripeStub.dll" --urls "http://127.0.0.1:$stripe" & pids+=($!)
CASHIER_LICENSE_API="http://127.0.0.1:$license/" dotnet "stubs/Jellyfin/$out/JellyfinStub.dll" --urls "http://127.0.0.1:$jellyfin" "$@"
