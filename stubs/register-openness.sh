#!/usr/bin/env bash
# Setup of the Openness V16 stand-in (stubs/Siemens.Engineering), as a V16 setup would do: builds it into
# its own setup folder and names the DLL in Mono's registry, where the program looks for Openness.
set -e
setup="$(cd "$(dirname "$0")" && pwd)/Siemens.Engineering/bin/setup"
dotnet build "$(dirname "$0")/Siemens.Engineering" -o "$setup" -nologo -v quiet
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/siemens/automation/openness/16.0/publicapi/14.0.1.0"
mkdir -p "$key"
printf '<values>\n<value name="Siemens.Engineering" type="string">%s</value>\n</values>\n' "$setup/Siemens.Engineering.dll" > "$key/values.xml"
echo "Openness stand-in registered: $setup/Siemens.Engineering.dll"
