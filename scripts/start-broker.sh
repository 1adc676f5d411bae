#!/usr/bin/env bash
# Starts a local RabbitMQ node (Debian's rabbitmq-server, installed when missing) for the tests and the example:
# AMQP on 127.0.0.1:5672, TLS on 127.0.0.1:5671 with a self-signed certificate (verify_none), user guest/guest.
set -euo pipefail

if ! command -v rabbitmq-server >/dev/null 2>&1 || ! command -v openssl >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server openssl
fi

if rabbitmqctl -q status >/dev/null 2>&1; then
    echo "RabbitMQ is already running"
    exit 0
fi

tls=/etc/rabbitmq/tls
if [ ! -f "$tls/cert.pem" ]; then
    mkdir -p "$tls"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$tls/key.pem" -out "$tls/cert.pem" 2>/dev/null
    chown -R rabbitmq:rabbitmq "$tls"
fi

cat > /etc/rabbitmq/rabbitmq.conf <<CONF
listeners.tcp.1 = 127.0.0.1:5672
listeners.ssl.1 = 127.0.0.1:5671
ssl_options.cacertfile = $tls/cert.pem
ssl_options.certfile = $tls/cert.pem
ssl_options.keyfile = $tls/key.pem
ssl_options.verify = verify_none
ssl_options.fail_if_no_peer_cert = false
CONF

mkdir -p /var/log/rabbitmq /var/lib/rabbitmq
chown rabbitmq:rabbitmq /var/log/rabbitmq /var/lib/rabbitmq
rabbitmq-server -detached
# await_startup fails while the new node has not yet registered with epmd: try again for up to two minutes
for attempt in $(seq 60); do
    rabbitmqctl -q await_startup >/dev/null 2>&1 && break
    [ "$attempt" = 60 ] && { echo "RabbitMQ did not start" >&2; exit 1; }
    sleep 2
done
echo "RabbitMQ is running"
