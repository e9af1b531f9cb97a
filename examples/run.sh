#!/usr/bin/env bash
# Runs the example against both stand-ins: starts the keystore/renewal stand-in and the STS
# stand-in (trusting the keystore stand-in's CA) on free local ports, has the keystore stand-in
# issue a keystore (due for renewal) into a temp folder, runs the example on it, then stops both.
#   bash examples/run.sh [password]    (the keystore is issued with Passw0rd-Example)
set -euo pipefail
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$tmp"' EXIT
for project in stubs/KeystoreStandIn stubs/StsStandIn examples/KeystoreTokenExample; do
  dotnet build "$project" -nologo -v q >"$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
done
bin=bin/Debug/net10.0

# Prints the address a stand-in's log says it listens on, once it says so.
address() {
  for _ in $(seq 150); do
    grep -q "listening on" "$1" && { sed -n 's/.*listening on \([^ ]*\).*/\1/p' "$1"; return; }
    sleep 0.2
  done
  cat "$1" >&2; return 1
}

dotnet stubs/KeystoreStandIn/$bin/KeystoreStandIn.dll issue "$tmp/ca" "$tmp/keystore.xml" Passw0rd-Example 12 \
  53004085616 "Example Pty Ltd" Jane Citizen P123 "Example Device"
dotnet stubs/KeystoreStandIn/$bin/KeystoreStandIn.dll serve "$tmp/ca" 0 >"$tmp/renewal.log" 2>&1 & pids+=($!)
dotnet stubs/StsStandIn/$bin/StsStandIn.dll 0 "$tmp/ca/ca.pem" >"$tmp/sts.log" 2>&1 & pids+=($!)
renewal=$(address "$tmp/renewal.log")renew
sts=$(address "$tmp/sts.log")
echo "Renewal stand-in: $renewal  STS stand-in: $sts"

example=examples/KeystoreTokenExample/$bin
sed -e "s|key=\"renewal_uri\" value=\"[^\"]*\"|key=\"renewal_uri\" value=\"$renewal\"|" \
    -e "s|key=\"aldetix.SecurityTokenManager.STS.endpoint\" value=\"[^\"]*\"|key=\"aldetix.SecurityTokenManager.STS.endpoint\" value=\"$sts\"|" \
    examples/KeystoreTokenExample/App.config >"$example/KeystoreTokenExample.dll.config"
SSL_CERT_FILE="$PWD/stubs/StsStandIn/localhost.crt.pem" \
  dotnet "$example/KeystoreTokenExample.dll" "$tmp/keystore.xml" "${1:-Passw0rd-Example}" urn:example:service
