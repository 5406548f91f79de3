#!/usr/bin/env bash
# Starts a local SMTP server (Debian's python3-aiosmtpd) that receives the back end's mail and prints each
# message to ${SMTP_LOG:-/tmp/backend-smtp.log}; installs the package when it is missing. Listens on 127.0.0.1:${SMTP_PORT:-2525}.
set -e
SMTP_PORT=${SMTP_PORT:-2525}
SMTP_LOG=${SMTP_LOG:-/tmp/backend-smtp.log}
if ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd >/dev/null
fi
if (exec 3<>/dev/tcp/127.0.0.1/"$SMTP_PORT") 2>/dev/null; then exit 0; fi
nohup /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:"$SMTP_PORT" >>"$SMTP_LOG" 2>&1 &
for i in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/"$SMTP_PORT") 2>/dev/null; then exit 0; fi
  sleep 0.1
done
echo "SMTP server did not start; see $SMTP_LOG" >&2
exit 1
