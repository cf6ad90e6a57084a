#!/usr/bin/env bash
# Starts SolroNor as a user would on this machine, against the stand-ins: builds if needed, starts
# the Google stand-in (unless one already answers), seeds Mono's registry, places the stand-in's
# cloudSettings.json beside the exe, points the notification service at the stand-in and runs the
# program on the current display. Settings: STANDIN_PORT (8765), STANDIN_EMAIL, RUN_DIR (.run).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
port=${STANDIN_PORT:-8765}
email=${STANDIN_EMAIL:-user@example.com}
run=${RUN_DIR:-$root/.run}
app=$root/004_SolroNor/bin/Debug/net48
standin=$here/GoogleStandIn/bin/Debug/net48/GoogleStandIn.exe

[ -f "$app/SolroNor.exe" ] && [ -f "$standin" ] || dotnet build "$root/SolroNor.slnx"
mkdir -p "$run"
if ! curl -s -o /dev/null "http://127.0.0.1:$port/"; then
  mono "$standin" "$port" "$email" "$run/drive" > "$run/standin.log" 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done
fi
bash "$here/seed-registry.sh" "$app" "$run/projects"
sed "s/PORT/$port/g" "$here/cloudSettings.json" > "$app/cloudSettings.json"
export Settings__NotificationServiceUrl="http://127.0.0.1:$port/notify.php"
cd "$app"
exec mono SolroNor.exe
