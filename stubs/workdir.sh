#!/usr/bin/env bash
# Makes a working folder (default: work/ at the repository root) in which the programs start here:
#   \\.\pipe\                                  stands in for Windows' pipe namespace (MaverickPipeWatch)
#   I/ and C/                                  stand in for the drives I: and C: (NortaBexPagefile)
#   wmi.txt                                    the WMI stand-in's instances, from the sample (NortaBexPagefile)
#   I:\Apps\SalsaNOW\SilentApps\Powershell\pwsh.exe   a link to the pwsh stand-in (DotNetGFNFix)
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$stubs/../work}
mkdir -p "$dir/\\\\.\\pipe\\" "$dir/I" "$dir/C"
cp "$stubs/System.Management/wmi.txt" "$dir/wmi.txt"
ln -sf "$stubs/pwsh" "$dir/I:\\Apps\\SalsaNOW\\SilentApps\\Powershell\\pwsh.exe"
echo "$(cd "$dir" && pwd)"
