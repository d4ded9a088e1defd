#!/usr/bin/env bash
# Builds Dorsaro, starts the services stand-in (stubs/Services) on a local port, runs every test and stops it.
set -euo pipefail
cd "$(dirname "$0")"
# The outside web services run as the local stand-in while the tests run.
export DORSARO_SERVICES_URL=${DORSARO_SERVICES_URL:-http://127.0.0.1:5089}
export DORSARO_IDENTITYTOOLKIT_URL=$DORSARO_SERVICES_URL DORSARO_SECURETOKEN_URL=$DORSARO_SERVICES_URL DORSARO_STORAGE_URL=$DORSARO_SERVICES_URL
export DORSARO_GEOCODING_URL=$DORSARO_SERVICES_URL DORSARO_MAPDATA_URL=$DORSARO_SERVICES_URL
export DORSARO_WIND_URL=$DORSARO_SERVICES_URL
dotnet build stubs/Services/Services.csproj
services_data=$(mktemp -d)
export XDG_CONFIG_HOME=$services_data  # the sign-in cache (AuthCache) stays out of the user's settings
dotnet stubs/Services/bin/Debug/net10.0/Services.dll --urls "$DORSARO_SERVICES_URL" --data "$services_data" &
services_pid=$!
trap '{ kill $services_pid && wait $services_pid; } 2>/dev/null || true; rm -rf "$services_data"' EXIT
until curl -s -o /dev/null "$DORSARO_SERVICES_URL/api/entitlement"; do kill -0 $services_pid; sleep 0.2; done
dotnet test Dorsaro.sln
