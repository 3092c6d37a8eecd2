# Sourced (bash) before LimitedUserSetup runs off Windows: puts the stand-ins of stubs/bin first on
# PATH, keeps the account store, the policy files and Mono's registry in $WINDOWS_STANDIN_DIR, and
# creates there the Uninstall key that every Windows has.
PATH="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/bin:$PATH"
export WINDOWS_STANDIN_DIR="${WINDOWS_STANDIN_DIR:-${TMPDIR:-/tmp}/windows-standin}"
export MONO_REGISTRY_PATH="$WINDOWS_STANDIN_DIR/registry"
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall"
