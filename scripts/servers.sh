#!/usr/bin/env bash
# Starts and stops the loopback mail servers that the tests and the example use.
#   scripts/servers.sh start FOLDER POP3_PORT [SMTP_PORT]
#     dovecot serves FOLDER/Maildir over POP3 on 127.0.0.1:POP3_PORT; any login, password "secret"
#     (or $POP3_PASSWORD). With SMTP_PORT, aiosmtpd on 127.0.0.1:SMTP_PORT also writes each
#     message it takes into that Maildir.
#   scripts/servers.sh stop FOLDER
set -eu
dir=$(realpath -m "$2")
wait_port() {
  for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "nothing listens on port $1" >&2
  return 1
}
case "$1" in
start)
  mkdir -p "$dir/run" "$dir/Maildir/cur" "$dir/Maildir/new" "$dir/Maildir/tmp"
  chown -R nobody:nogroup "$dir/Maildir"
  cat > "$dir/dovecot.conf" <<EOF
protocols = pop3
listen = 127.0.0.1
base_dir = $dir/run
state_dir = $dir/run
log_path = $dir/dovecot.log
ssl = no
disable_plaintext_auth = no
mail_location = maildir:$dir/Maildir
first_valid_uid = 0
default_login_user = nobody
default_internal_user = nobody
passdb {
  driver = static
  args = password=${POP3_PASSWORD:-secret}
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$dir
}
service pop3-login {
  inet_listener pop3 {
    port = $3
  }
  chroot =
}
service anvil {
  chroot =
}
EOF
  dovecot -c "$dir/dovecot.conf"
  wait_port "$3"
  if [ -n "${4:-}" ]; then
    aiosmtpd -n -l "127.0.0.1:$4" -c aiosmtpd.handlers.Mailbox "$dir/Maildir" >"$dir/aiosmtpd.log" 2>&1 &
    echo $! > "$dir/aiosmtpd.pid"
    wait_port "$4"
  fi
  ;;
stop)
  dovecot -c "$dir/dovecot.conf" stop || true
  if [ -f "$dir/aiosmtpd.pid" ]; then
    kill "$(cat "$dir/aiosmtpd.pid")" || true
    rm -f "$dir/aiosmtpd.pid"
  fi
  ;;
esac
