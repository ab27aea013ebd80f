#!/usr/bin/env bash
# Builds the solution and runs its tests against Azurite, the local Blob Storage, which this
# script installs, starts on 127.0.0.1 (in memory) and stops again.
set -eu
cd "$(dirname "$0")"
npm ci --no-audit --no-fund --loglevel=error
node node_modules/azurite/dist/src/blob/main.js --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --disableTelemetry --silent &
azurite=$!
trap 'kill $azurite; wait $azurite' EXIT
for i in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null && break
    sleep 0.2
done
dotnet test ..
