#!/usr/bin/env bash
# bash run.sh        installs what is missing, builds everything and runs the tests
# bash run.sh start  builds, starts the SQL Server stand-in on 127.0.0.1,14330, then the program
set -e
cd "$(dirname "$0")"
missing=""
for tool in mono:mono-devel xvfb-run:xvfb xauth:xauth; do
    command -v "${tool%%:*}" >/dev/null || missing="$missing ${tool#*:}"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build -nologo -v q
export MONO_IOMAP=all LANG=vi_VN.UTF-8
if [ "$1" = start ]; then
    mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 &
    trap 'kill $!' EXIT
    mono Cong_GDBHYT/bin/Debug/net48/Cong_GDBHYT.exe
else
    packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
    xvfb-run -a mono "${packages}xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
fi
