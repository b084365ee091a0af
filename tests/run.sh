#!/bin/bash
# Starts license-like servers and clients (copies of python3), writes services, reads the report.
cd "$(dirname "$0")/.." && dotnet build -c Release src >/dev/null || exit 1
T=$(mktemp -d); mkdir $T/CLM; cp /usr/bin/python3 $T/lmgrd; cp /usr/bin/python3 $T/CLM/vendord
S='import socket,sys
s=socket.socket();s.setsockopt(1,2,1);s.bind(("127.0.0.1",int(sys.argv[1])));s.listen();c=[]
while 1:c.append(s.accept())'
C='import socket,sys,time
c=[socket.create_connection(("127.0.0.1",int(p)),source_address=(sys.argv[1],0)) for p in sys.argv[2:]];time.sleep(99)'
$T/lmgrd -c "$S" 27000 & A=$!
$T/CLM/vendord -c "$S" 27001 & B=$!; sleep 1
$T/lmgrd -c "$C" 127.0.0.2 27000 & D=$!
$T/CLM/vendord -c "$C" 127.0.0.1 27001 27001 & E=$!; sleep 1
V=$T/LocalMachine/system/currentcontrolset/services; mkdir -p $V/plotsvc $V/othersvc
echo '<values><value name="DependOnService" type="string-array"><string>ClmSvc</string></value><value name="ImagePath" type="string">plot.exe</value></values>' >$V/plotsvc/values.xml
sed s/ClmSvc/Tcpip/ $V/plotsvc/values.xml >$V/othersvc/values.xml
M=$(command -v mono)
run() { MONO_REGISTRY_PATH=$T PATH=$1 $M src/bin/Release/net48/ConsoleAppTest.exe; }
R=$(run $PWD/stubs:$PATH); F=$(run /none); kill $A $B $D $E
p=0 f=0
check() { n=$(grep -cF -- "$1" <<<"$R"); [ $n = $2 ] && p=$((p+1)) || { f=$((f+1)); echo "FAIL: $1 ($n, not $2)"; }; }
check "* Server listening on port 27000: lmgrd - ($T/lmgrd) pid: $A" 1
check "CLM Server listening on port 27001: vendord - ($T/CLM/vendord) pid: $B" 1
check "CLM Client using port 27001: vendord - ($T/CLM/vendord) pid: $E" 1
check "lmgrd application is connected to local port 27000 from IP: 127.0.0.2" 1
check "from IP: 127.0.0.1" 0
check '* plotsvc depends on "ClmSvc" - (plot.exe)' 1
check othersvc 0
R=$F; check ERROR! 1
echo "$p passed, $f failed"; [ $f = 0 ]
