# Sourced: puts the stand-ins on PATH and LD_LIBRARY_PATH and sets their settings.
stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export PATH="$stubs_dir:$stubs_dir/build/bin:$PATH"
export LD_LIBRARY_PATH="$stubs_dir/build/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PSModulePath="$stubs_dir/powershell${PSModulePath:+:$PSModulePath}"
export POWERSHELL_TELEMETRY_OPTOUT=1 POWERSHELL_UPDATECHECK=Off
