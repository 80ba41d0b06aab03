#!/usr/bin/env bash
# Builds the setupapi stand-in and infcopy_vista, then runs the real infcopy_vista.exe under mono
# as a user does, each group on a fresh driver store ($SystemRoot/INF) and registry hive.
set -u
cd "$(dirname "$0")/.."
make -s -C stubs && dotnet build -nologo -v q src/infcopy_vista || exit 1
EXE=$PWD/src/infcopy_vista/bin/Debug/net48/infcopy_vista.exe
TRUST=/usr/share/.mono/certs/Trust
export LD_LIBRARY_PATH=$PWD/stubs
tmp=$(mktemp -d)
passed=0 failed=0

in_trust() { for f in "$TRUST"/*; do cmp -s "$f" "$1" && return 0; done; return 1; }
cleanup() { for f in "$TRUST"/*; do for c in "$tmp"/*/*.cer; do cmp -s "$f" "$c" && rm -f "$f"; done; done; rm -rf "$tmp"; }
trap cleanup EXIT
check() { # name, then a command that must succeed
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); printf 'FAIL: %s\n%s\n' "$name" "$out"; fi
}
not() { ! "$@"; }
run() { out=$(mono "$EXE" "$@" 2>&1); rc=$?; }
exits() { [[ $rc == "$1" ]]; }
says() { [[ $out == "$1" ]]; }
shows_usage() { [[ $out == *"Incorrect usage"*"Installs the .inf file"*"Uninstalls the .inf file"* ]]; }
fresh() {
    export SystemRoot=$(mktemp -d -p "$tmp") MONO_REGISTRY_PATH=$(mktemp -d -p "$tmp")
    mkdir "$SystemRoot/INF"
}
package() { # a folder with an .inf and a self-signed certificate
    mkdir "$tmp/$1"
    printf '[Version]\nSignature="$WINDOWS NT$"\nProvider=%s\n' "$1" > "$tmp/$1/$1.inf"
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$tmp/$1.key" -subj "/CN=infcopy-test-$1" -days 1 \
        -outform DER -out "$tmp/$1/$1.cer" 2>/dev/null
}
package A; package B
A=$tmp/A/A.inf B=$tmp/B/B.inf

# usage: no arguments, an unknown switch, a switch without a path
fresh
for args in "" "-x" "-i"; do
    run $args
    check "usage for '$args'" shows_usage
    check "usage for '$args' exits 1" exits 1
done

# install: the package, a missing .inf, a second package beside the first
fresh
run -i "$A"
check "install prints success" says "$A successfully installed"
check "install exits 0" exits 0
check "install publishes the .inf as oem0.inf" cmp -s "$A" "$SystemRoot/INF/oem0.inf"
check "install adds the certificate to the Root store" in_trust "$tmp/A/A.cer"
run -i "$tmp/A/missing.inf"
check "install of a missing .inf fails" says "$tmp/A/missing.inf unsuccessfully installed"
check "failed install exits 1" exits 1
run -i "$B"
check "second package installs" says "$B successfully installed"
check "second package is published as oem1.inf" cmp -s "$B" "$SystemRoot/INF/oem1.inf"
run -u "$A"
check "uninstall of the first names oem0.inf" says "oem0.inf successfully uninstalled"
run -u "$B"
check "uninstall of the second names oem1.inf" says "oem1.inf successfully uninstalled"

# uninstall: never installed, installed twice, then uninstalled
fresh
run -u "$A"
check "uninstall of a package never installed fails" says "$A unsuccessfully uninstalled"
run -i "$A"; run -i "$A"
check "second install names the published .inf" says "$A already installed as oem0.inf"
check "second install exits 0" exits 0
run -u "$A"
check "uninstall prints success" says "oem0.inf successfully uninstalled"
check "uninstall removes the .inf from the store" not test -e "$SystemRoot/INF/oem0.inf"
check "uninstall removes the certificate from the Root store" not in_trust "$tmp/A/A.cer"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
