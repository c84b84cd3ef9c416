#!/usr/bin/env bash
# Builds the tester and the controller stand-in, starts the stand-in on 127.0.0.1 in the
# background, then the tester from its output folder (which holds config.ini); the stand-in
# ends when the tester exits.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
dotnet build stubs/ControllerStandIn -nologo -v q
mono stubs/ControllerStandIn/bin/Debug/net48/ControllerStandIn.exe 127.0.0.1 &
standIn=$!
trap 'kill $standIn' EXIT
cd src/bin/Debug/net48
mono DAQ_Tester.exe
