# Points ImageDiags at the stand-in Windows machine in stubs/machine (see stubs/README.md).
# Source it from the repository root:  . stubs/env.sh
STANDIN_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export MONO_IOMAP=all
export windir="$STANDIN_ROOT/machine/Windows"
export SystemRoot="$windir"
export STANDIN_WMI="$STANDIN_ROOT/machine/wmi.xml"
export STANDIN_COMMANDS="$STANDIN_ROOT/machine/commands.xml"
# The stand-in Windows commands (built with the program) under the names the tools start.
export PATH="$STANDIN_ROOT/bin/path:$PATH"
export STANDIN_DISM="$STANDIN_ROOT/machine/dism.xml"
# The stand-in machine's registry (Mono's registry, HKEY_LOCAL_MACHINE) and Program Files.
export MONO_REGISTRY_PATH="$STANDIN_ROOT/machine/registry"
export ProgramFiles="$STANDIN_ROOT/machine/Program Files"
export STANDIN_EVENTS="$STANDIN_ROOT/machine/events.xml"
