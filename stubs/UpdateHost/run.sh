#!/usr/bin/env bash
# Runs the update host stand-in with the 005 plug-in on the sample backend (sample/backend, signed with
# sample/test-signer.cer). The machine it describes lives in a fresh Mono registry folder: Windows 10
# 22H2, product name SampleBook-15, no partition scan results yet (the plug-in's request counter is at 3,
# where it checks without them); sample/smbios.bin holds the platform ID 0A1B and the 0x800F token.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${1:-$(mktemp -d)}
dotnet build "$here/UpdateHost.csproj" -nologo -v q >/dev/null
export MONO_REGISTRY_PATH=$work/registry MBLOG_DIR=${MBLOG_DIR:-$work/log} LANG=en_US.UTF-8
export MANIFEST_TRUST_CERT=$here/sample/test-signer.cer STUB_SMBIOS_TABLE=$here/sample/smbios.bin
export SystemDrive=$work/drive ProgramW6432="$work/drive/Program Files"
csharp -e '
var hklm = Microsoft.Win32.Registry.LocalMachine;
var os = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
os.SetValue("CurrentMajorVersionNumber", 10); os.SetValue("CurrentMinorVersionNumber", 0);
os.SetValue("CurrentBuildNumber", "19045");
hklm.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS").SetValue("SystemProductName", "SampleBook-15");
hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();
hklm.CreateSubKey(@"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug").SetValue("UpdateRequestCount", "3");'
mono "$here/bin/Debug/net48/UpdateHost.exe" "$here/../../005_PrisaRix/bin/Debug/net48/PrisaRix.dll" "$here/sample/backend" "$work/download"
echo "download folder: $work/download, plug-in log: $MBLOG_DIR"
