#!/usr/bin/env bash
# Stand-in for installing the 1C:Enterprise 8.3 platform: builds the COM connector stand-in
# (stubs/comcntr) into <location>/<version>/bin/comcntr.dll and writes the launcher's list of
# installed platforms that the service reads. Usage: bash stubs/install.sh [location]
set -euo pipefail
location="${1:-/opt/1cv8}"
dotnet build "$(dirname "$0")/comcntr" -c Release -o "$location/8.3.25.1000/bin" --nologo -v q
# The service asks for "<CommonApplicationData>\1C\1CEStart\1CEStart.cfg"; off Windows the
# backslashes are part of the file's name.
printf 'InstalledLocation=%s\n' "$location" > '/usr/share\1C\1CEStart\1CEStart.cfg'
