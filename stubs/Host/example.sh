#!/usr/bin/env bash
# The README's example: makes an INI, profile folders and event files in a temporary folder, and
# feeds the host a command script that goes through every job (build first: see the README).
set -eu
host=$(cd "$(dirname "$0")" && pwd)/bin/Debug/net48
work=$(mktemp -d)
export UPM_SERVICE_INI=$work/upm.ini EVENTLOG_DIR=$work/events WMI_REPOSITORY=$work/repository
mkdir -p "$work/store/a" "$work/pending" "$work/roaming" "$work/docs"
echo profile > "$work/store/a/file"; echo pending > "$work/pending/file"; echo roaming > "$work/roaming/file"
now=$(date +%s)
cat > "$UPM_SERVICE_INI" <<EOF
[General Settings]
ServiceActive=1
PSEnabled=1
EnableVHDCompact=1
[ProfileContainerList]
ProfileContainerList0=*
[Session 7]
UserSid=S-1-5-20
ProfileType=0
UserStore=$work/store
PendingArea=$work/pending
RoamingProfile=$work/roaming
Redirected Personal=$work/docs
LogoffStarted=$now
LogoffCpsCompleted=$((now + 1))
LogoffRegistryCompleted=$((now + 2))
LogoffFilesyncCompleted=$((now + 4))
LogoffCompleted=$((now + 5))
[Session 7:General Settings]
AutoExtend=1
EOF

# event LOG ID PROVIDER SYSTEM-EXTRA DATA: writes one event file, stamped now.
event() {
    mkdir -p "$EVENTLOG_DIR/$1"
    local file="$EVENTLOG_DIR/$1/$(date +%s%N)"
    cat > "$file" <<EOF
<Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
  <System><Provider Name="$3"/><EventID>$2</EventID><TimeCreated SystemTime="$(date -u +%Y-%m-%dT%H:%M:%S.%3NZ)"/>$4</System>
  <EventData>$5</EventData>
</Event>
EOF
    mv "$file" "$file.xml"
}
gp='Microsoft-Windows-GroupPolicy%4Operational' ups='Microsoft-Windows-User Profile Service%4Operational'
sam='<Data Name="PrincipalSamName">NT AUTHORITY\NETWORK SERVICE</Data>' script='<Data Name="ScriptType" Type="win:UInt32">1</Data>'
session=6f1c2a3e-0000-4000-8000-000000000007

{
    echo "query Product"
    echo "prepare $session"; sleep 0.5
    event "$ups" 1 "Microsoft-Windows-User Profile Service" '<Security UserID="S-1-5-20"/>' ""
    event "$gp" 4001 Microsoft-Windows-GroupPolicy "" "$sam"
    echo "logon $session 7 S-1-5-20"; sleep 0.5
    event "$gp" 8001 Microsoft-Windows-GroupPolicy "" "$sam"
    event "$gp" 4018 Microsoft-Windows-GroupPolicy "" "$sam$script"
    event "$gp" 5018 Microsoft-Windows-GroupPolicy "" "$sam$script"
    event "$ups" 2 "Microsoft-Windows-User Profile Service" '<Security UserID="S-1-5-20"/>' ""
    event Application 10 "Obrotro Profile Management" "" '<Data>NT AUTHORITY\NETWORK SERVICE</Data><Data>7</Data>'
    event Application 1001 "Obrotro Profile Management" "" "<Data>S-1-5-20</Data><Data>$(date -u '+%m-%d-%y %H:%M:%S.0000')</Data>"
    event Application 1002 "Obrotro Profile Management" "" "<Data>S-1-5-20</Data><Data>$(date -u '+%m-%d-%y %H:%M:%S.5000')</Data>"
    event Application 1000 "Obrotro Profile Management" "" "<Binary>07000000</Binary>"
    echo "sleep 1"
    echo "query Session"
    echo "query LogonTimings"
    echo "call Configuration - GetConfiguration \"General Settings\" PSEnabled"
    echo "call Configuration SessionId=$session GetEffectiveConfiguration \"General Settings\" AutoExtend"
    echo "call Session SessionId=$session RunHealthCheck"
    echo "query Session"
    echo "query Diagnostics"
    echo "prelogoff $session"
    echo "sleep 6"
    echo "query LogoffTimings"
    echo "terminate $session"
    echo "query Session"
    echo "query LogonTimings"
    echo "broker ResetUpmProfile S-1-5-20,$work/store-backup"
    echo "broker SomethingElse payload"
    echo "sleep 0.5"
    echo "query Task"
    echo "call Task TaskId=1 Cancel"
    echo "query Task"
} | mono "$host/VdaHost.exe" 2>"$work/trace.log"

echo "CPM_feature: $(grep -o '>[0-9]*<' /etc/mono/registry/LocalMachine/software/obrotro/ica/session/7/telemetry/values.xml)"
echo "profile store moved to: $(ls -d "$work"/store-backup)"
(cd "$host" && mono /usr/lib/mono/4.5/installutil.exe Obrotro.UPM.Wmi.dll >/dev/null)
echo "schema installed:" $(ls "$WMI_REPOSITORY")
echo "trace: $work/trace.log"
