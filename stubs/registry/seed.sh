#!/usr/bin/env bash
# STAND-IN seed data for the Windows registry (HKLM), written into Mono's registry, which keeps each
# key as a folder (lower case) with a values.xml. It makes present:
#   - the TechnoCaller on USB (VID_0483&PID_5750), whose Control subkey UsbPresence reads;
#   - a USB printer on port USB001 (a USBPRINT instance with Device Parameters\PortName, present);
#   - a Standard TCP/IP printer port IP_127.0.0.1 (HostName 127.0.0.1, PortNumber 9100).
# Usage: seed.sh [registry root, default /etc/mono/registry]
set -euo pipefail
hklm="${1:-/etc/mono/registry}/LocalMachine/system/currentcontrolset"
key() { mkdir -p "$hklm/$1"; }
values() { key "$1"; shift; { echo "<values>"; printf '%s\n' "$@"; echo "</values>"; } > "$hklm/$dir/values.xml"; }

key "enum/usb/vid_0483&pid_5750/5&2c6b7d1&0&1/control"

dir="enum/usbprint/telvizo_receipt_printer/7&3a5f2e1&0&usb001/device parameters"
values "$dir" '<value name="PortName" type="string">USB001</value>'
key "enum/usbprint/telvizo_receipt_printer/7&3a5f2e1&0&usb001/control"

dir="control/print/monitors/standard tcp/ip port/ports/ip_127.0.0.1"
values "$dir" '<value name="HostName" type="string">127.0.0.1</value>' '<value name="PortNumber" type="int">9100</value>'
