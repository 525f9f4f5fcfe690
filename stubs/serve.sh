#!/usr/bin/env bash
# Stand-in for the online service: prepares a service folder from stubs/kernel (the versioned
# kernel ZIP, kernels.json with its real SHA-256, update.json with a stand-in installer, and
# announcement.json), then serves it over HTTPS on 127.0.0.1:8443 until stopped.
# Usage: bash stubs/serve.sh [folder]   (default: .service/ in the project's root)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
folder=$(mkdir -p "${1:-$here/../.service}" && cd "${1:-$here/../.service}" && pwd)
base=https://127.0.0.1:8443

rm -f "$folder"/*.zip
(cd "$here/kernel" && zip -q -X "$folder/lolminer-1.98.zip" lolMiner.exe)
printf 'stand-in installer\n' > "$folder/QFminer-setup-99.0.0.exe"
sha() { sha256sum "$1" | cut -d' ' -f1; }

cat > "$folder/kernels.json" <<JSON
{"kernels":[{"name":"lolminer","profile":"AMD / NVIDIA 通用内核","version":"1.98","url":"$base/lolminer-1.98.zip","sha256":"$(sha "$folder/lolminer-1.98.zip")"}]}
JSON
cat > "$folder/update.json" <<JSON
{"version":"99.0.0","url":"$base/QFminer-setup-99.0.0.exe","sha256":"$(sha "$folder/QFminer-setup-99.0.0.exe")"}
JSON
cat > "$folder/announcement.json" <<JSON
{"content":"这是测试服务的公告。"}
JSON

echo "LIGHTMINER_SERVICE_URL=$base/ SSL_CERT_FILE=$folder/service-cert.pem"
exec dotnet run --project "$here/LightMiner.Stubs" -- service "$folder"
