#!/bin/bash
# Starts the local test brokers on 127.0.0.1 (run as root; safe to run again).
#   bash scripts/brokers.sh        start what is not running yet, wait for the ports
#   bash scripts/brokers.sh stop   stop only what this script started
#
# State folder: $IOT_BROKERS_DIR (default /tmp/iot-brokers), made once:
#   ca.pem       test CA (also added to the machine's and Mono's trusted roots)
#   server.pem   server certificate for localhost / 127.0.0.1 (key: server.key)
#   client.pfx   client certificate signed by the CA, password "test" (also client.pem, client.key)
#   mosquitto.conf, mosquitto.passwd, mosquitto/ (its pid and log), rabbitmq.pid
# Ports (127.0.0.1 only):
#   RabbitMQ  5672 AMQP 1.0 / 0-9-1, 5671 the same over TLS, 61613 STOMP, 61614 STOMP over TLS
#             (guest/guest, STOMP virtual host "/"; TLS accepts but does not require a client certificate)
#   mosquitto 1883 MQTT, 8883 MQTT over TLS, 8080 MQTT over WebSocket (ws://), 8081 over secure WebSocket (wss://),
#             all anonymous; 1884 MQTT that needs user "user" / password "pass"
set -euo pipefail

DIR=${IOT_BROKERS_DIR:-/tmp/iot-brokers}
RABBIT_PORTS="5672 5671 61613 61614"
MOSQ_PORTS="1883 1884 8883 8080 8081"

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

if [ "${1:-}" = stop ]; then
	if alive "$DIR/mosquitto/mosquitto.pid"; then
		kill "$(cat "$DIR/mosquitto/mosquitto.pid")" && echo "stopped mosquitto"
	fi
	if alive "$DIR/rabbitmq.pid"; then
		rabbitmqctl -q shutdown && echo "stopped rabbitmq"
	fi
	rm -f "$DIR/mosquitto/mosquitto.pid" "$DIR/rabbitmq.pid"
	exit 0
fi

mkdir -p "$DIR"
chmod 755 "$DIR"
cd "$DIR"
DIR=$(pwd)

# Test CA, server and client certificates (once).
if [ ! -f client.pfx ]; then
	rm -f trusted
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Iot Test CA" \
		-addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" \
		-keyout ca.key -out ca.pem 2>/dev/null
	openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
	printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > server.ext
	openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 \
		-extfile server.ext -out server.pem 2>/dev/null
	openssl req -newkey rsa:2048 -nodes -subj "/CN=iot-test-client" -keyout client.key -out client.csr 2>/dev/null
	printf 'extendedKeyUsage=clientAuth\n' > client.ext
	openssl x509 -req -in client.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 \
		-extfile client.ext -out client.pem 2>/dev/null
	# SHA1/3DES PKCS#12 so that Mono can read it.
	openssl pkcs12 -export -in client.pem -inkey client.key -certfile ca.pem -passout pass:test \
		-certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out client.pfx.tmp
	mv client.pfx.tmp client.pfx
	rm -f server.csr client.csr server.ext client.ext
	chmod 600 ca.key
	chmod 644 ca.pem server.pem client.pem client.pfx client.key
	chown rabbitmq:mosquitto server.key
	chmod 640 server.key
fi

# Trust the test CA (machine roots, then Mono's store).
if [ ! -f trusted ] || ! cmp -s ca.pem /usr/local/share/ca-certificates/iot-test-ca.crt; then
	cp ca.pem /usr/local/share/ca-certificates/iot-test-ca.crt
	update-ca-certificates >/dev/null
	cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
	touch trusted
fi

# RabbitMQ: configuration in /etc/rabbitmq (read by the server and by rabbitmqctl).
cat > /etc/rabbitmq/rabbitmq-env.conf <<EOF
NODENAME=rabbit@localhost
ERL_EPMD_ADDRESS=127.0.0.1
SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
EOF
cat > /etc/rabbitmq/rabbitmq.conf <<EOF
listeners.tcp.default = 127.0.0.1:5672
listeners.ssl.default = 127.0.0.1:5671
ssl_options.cacertfile = $DIR/ca.pem
ssl_options.certfile = $DIR/server.pem
ssl_options.keyfile = $DIR/server.key
ssl_options.verify = verify_peer
ssl_options.fail_if_no_peer_cert = false
stomp.listeners.tcp.1 = 127.0.0.1:61613
stomp.listeners.ssl.1 = 127.0.0.1:61614
stomp.default_vhost = /
EOF
rabbitmq-plugins -q enable --offline rabbitmq_amqp1_0 rabbitmq_stomp >/dev/null
if rabbitmqctl -q status >/dev/null 2>&1; then
	echo "rabbitmq: already running"
else
	echo "rabbitmq: starting"
	rabbitmq-server -detached
	rabbitmqctl -q wait --timeout 120 /var/lib/rabbitmq/mnesia/rabbit@localhost.pid
	cp /var/lib/rabbitmq/mnesia/rabbit@localhost.pid rabbitmq.pid
fi
# rabbitmqctl called directly (not through /usr/sbin) as root needs the cookie in root's home.
if [ -f /var/lib/rabbitmq/.erlang.cookie ] && [ ! -f /root/.erlang.cookie ]; then
	install -m 400 /var/lib/rabbitmq/.erlang.cookie /root/.erlang.cookie
fi

# mosquitto
cat > mosquitto.conf <<EOF
per_listener_settings true
pid_file $DIR/mosquitto/mosquitto.pid
log_dest file $DIR/mosquitto/mosquitto.log
listener 1883 127.0.0.1
allow_anonymous true
listener 1884 127.0.0.1
allow_anonymous false
password_file $DIR/mosquitto.passwd
listener 8883 127.0.0.1
allow_anonymous true
cafile $DIR/ca.pem
certfile $DIR/server.pem
keyfile $DIR/server.key
listener 8080 127.0.0.1
socket_domain ipv4
protocol websockets
allow_anonymous true
listener 8081 127.0.0.1
socket_domain ipv4
protocol websockets
allow_anonymous true
certfile $DIR/server.pem
keyfile $DIR/server.key
EOF
if [ ! -f mosquitto.passwd ]; then
	mosquitto_passwd -c -b mosquitto.passwd user pass
	chown mosquitto:mosquitto mosquitto.passwd
	chmod 600 mosquitto.passwd
fi
if alive mosquitto/mosquitto.pid || port_open 1883; then
	echo "mosquitto: already running"
else
	echo "mosquitto: starting"
	install -d -o mosquitto -g mosquitto mosquitto
	mosquitto -d -c "$DIR/mosquitto.conf"
fi

# Wait until every port answers (120 s at most).
deadline=$((SECONDS + 120))
failed=""
for p in $RABBIT_PORTS $MOSQ_PORTS; do
	while ! port_open "$p" && [ $SECONDS -lt $deadline ]; do sleep 1; done
	port_open "$p" || failed="$failed $p"
done
if [ -n "$failed" ]; then
	echo "brokers: no answer on port(s)$failed (see $DIR/mosquitto/mosquitto.log, /var/log/rabbitmq/)" >&2
	exit 1
fi
echo "brokers: RabbitMQ on $RABBIT_PORTS, mosquitto on $MOSQ_PORTS (127.0.0.1)"
echo "brokers: state folder $DIR (ca.pem, server.pem, client.pfx password test)"
