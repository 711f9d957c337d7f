# Points ImageDiags at the stand-in Windows machine in stubs/machine (see stubs/README.md).
# Source it from the repository root:  . stubs/env.sh
STANDIN_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export MONO_IOMAP=all
export windir="$STANDIN_ROOT/machine/Windows"
export SystemRoot="$windir"
