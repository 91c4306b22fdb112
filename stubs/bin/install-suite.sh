#!/bin/sh
# Stand-in for the installer of PS IMAGO PRO 11 on macOS. It lays out what the programs look for:
# the IBM SPSS Statistics bundle with a file in Contents/MacOS, the Activation folder with the
# stand-ins of the three licence tools, and the installation record in
# /Library/Application Support/RalriNex/installation.json. No licence is installed. Run as root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root="/Applications/RalriNex/PS IMAGO PRO/11"
app="$root/IBM SPSS Statistics/IBM SPSS Statistics.app"
activation="$root/IBM SPSS Statistics/Resources/Activation"

mkdir -p "$app/Contents/MacOS" "$activation" "/Library/Application Support/RalriNex"
printf '#!/bin/sh\necho "IBM SPSS Statistics is not available on this machine."\n' > "$app/Contents/MacOS/IBM SPSS Statistics"
chmod 755 "$app/Contents/MacOS/IBM SPSS Statistics"
for tool in echoid64 lsdecode64 licenseactivator64; do
    install -m 755 "$here/$tool" "$activation/$tool"
done

now=$(date -u +%Y-%m-%dT%H:%M:%SZ)
cat > "/Library/Application Support/RalriNex/installation.json" <<JSON
{
  "schemaVersion": 1,
  "publisher": "RalriNex",
  "installationId": "$(cat /proc/sys/kernel/random/uuid 2>/dev/null || uuidgen)",
  "installationDate": "$now",
  "shared": [],
  "solutions": [
    {
      "name": "PS Imago Pro",
      "version": "11",
      "installDate": "$now",
      "components": [
        {
          "name": "IBM SPSS Statistics",
          "version": "31",
          "path": "$app",
          "licenseType": "Single"
        }
      ]
    }
  ]
}
JSON
echo "PS IMAGO PRO 11 laid out in $root"
