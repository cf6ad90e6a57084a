#!/usr/bin/env bash
# Stand-in for what Windows and the CAM software's installer put into the registry, written into
# Mono's registry (HKCU under ~/.mono/registry, HKCR under /etc/mono/registry):
#   HKCU\SOFTWARE\IxraRix\SolroNor           InstallPath (its User and Logs folders made), Version
#   HKCU\SOFTWARE\IxraRix\IxraRix2019\Paths   ShopPath and MoldPath, project folders it makes with a
#                                             few files and nested subfolders when they are missing
#   HKCU\...\CurrentVersion\Run               the startup key
#   HKCU\...\http\UserChoice ProgId and HKCR\<ProgId>\shell\open\command: the browser stand-in
# Usage: seed-registry.sh <install folder> <projects folder>
set -eu
here=$(cd "$(dirname "$0")" && pwd)
install=$(mkdir -p "$1" && cd "$1" && pwd)
projects=$(mkdir -p "$2" && cd "$2" && pwd)
mkdir -p "$install/User" "$install/Logs"

if [ ! -d "$projects/Shop" ]; then
  mkdir -p "$projects/Shop/Parts/Fixtures/Old" "$projects/Shop/Programs" "$projects/Molds/Cavity/Inserts"
  echo "shop notes" > "$projects/Shop/readme.txt"
  echo "G0 X0 Y0" > "$projects/Shop/Programs/op10.nc"
  echo "bracket" > "$projects/Shop/Parts/bracket.prt"
  echo "vise jaw" > "$projects/Shop/Parts/Fixtures/jaw.prt"
  echo "old jaw" > "$projects/Shop/Parts/Fixtures/Old/jaw-v1.prt"
  echo "mold base" > "$projects/Molds/base.prt"
  echo "insert" > "$projects/Molds/Cavity/Inserts/insert.prt"
fi

csharp -e "
var cu = Microsoft.Win32.Registry.CurrentUser;
var app = cu.CreateSubKey(@\"SOFTWARE\\IxraRix\\SolroNor\");
app.SetValue(\"InstallPath\", \"$install\");
app.SetValue(\"Version\", \"1.0.5\");
var paths = cu.CreateSubKey(@\"SOFTWARE\\IxraRix\\IxraRix2019\\Paths\");
paths.SetValue(\"ShopPath\", \"$projects/Shop\");
paths.SetValue(\"MoldPath\", \"$projects/Molds\");
cu.CreateSubKey(@\"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\").Close();
cu.CreateSubKey(@\"SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\URLAssociations\\http\\UserChoice\").SetValue(\"ProgId\", \"StandInBrowserURL\");
Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@\"StandInBrowserURL\\shell\\open\\command\").SetValue(null, \"\\\"$here/browser.sh\\\" \\\"%1\\\"\");
app.Close(); paths.Close();
"
