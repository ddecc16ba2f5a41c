#!/usr/bin/env bash
# The start here: builds the program, copies the sample home (sample/: the telemetry sample, the
# game's Documents folder with its log and a profile's save) to run/ without overwriting what a
# run changed, points the settings at it, starts the game stand-in and runs the program under Xvfb
# with HOME=run/, so the game's Documents folder is run/Euro Truck Simulator 2.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build App.csproj -nologo -v q
out=bin/Debug/net48
mkdir -p run && cp -rn sample/. run/
cat > $out/App.local.config <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<appSettings>
  <add key="TelemetrySampleFile" value="$PWD/run/telemetry-sample.json" />
  <add key="VoiceOutDir" value="$PWD/run/voice-out" />
  <add key="CloudApiBaseUrl" value="${CLOUD_API_BASE_URL:-http://localhost:5080}" />
</appSettings>
CONFIG
stubs/eurotrucks2 & game=$!
trap 'kill $game' EXIT
HOME=$PWD/run PATH=$PWD/stubs:$PATH MONO_IOMAP=all xvfb-run -a mono $out/App.exe
