#!/bin/bash
# Runs the project's ActiveMQ broker (activemq.xml beside this script) in the background with Debian's activemq 5.17.
# Needs: apt-get install -y activemq libmqtt-client-java
# Usage: broker/run.sh start | wait | stop | publish '<xml text/>'
# Listens on localhost only: MQTT 1883 (the module's subscriber), OpenWire 61616 (the broker's CLI).
# Pid file, log and data live in $BROKER_DIR (default /tmp/entitychange-broker), wiped on start.
set -eu
HERE=$(cd "$(dirname "$0")" && pwd)
DIR=${BROKER_DIR:-/tmp/entitychange-broker}
PIDFILE=$DIR/activemq.pid
AMQ_JAR=/usr/share/activemq/bin/activemq.jar
MQTT_JAR=/usr/share/java/mqtt-client.jar    # from libmqtt-client-java: Debian's activemq-mqtt.jar needs it but doesn't depend on it
PORTS="1883 61616"
# Debian's /usr/bin/activemq is not used: it reads /usr/share/activemq/activemq-options, which overrides ACTIVEMQ_BASE,
# switches to the activemq user and re-splits the arguments through sh -c (XML text breaks).
amq() { java -Dactivemq.home=/usr/share/activemq -Dactivemq.conf="$HERE" "$@"; }
running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

case "${1:-}" in
start)
  if running; then echo "broker already running (pid $(cat "$PIDFILE"))"; exit 0; fi
  for f in "$AMQ_JAR" "$MQTT_JAR"; do
    [ -f "$f" ] || { echo "missing $f: apt-get install -y activemq libmqtt-client-java" >&2; exit 1; }
  done
  for p in $PORTS; do
    if port_open "$p"; then echo "port $p is already in use (another broker?)" >&2; exit 1; fi
  done
  rm -rf "$DIR"; mkdir -p "$DIR/lib" "$DIR/data" "$DIR/tmp"
  ln -s "$MQTT_JAR" "$DIR/lib/"   # $ACTIVEMQ_BASE/lib is on the broker's classpath
  cd "$DIR"
  nohup java -Xmx256m -Djava.awt.headless=true -Dactivemq.home=/usr/share/activemq -Dactivemq.base="$DIR" \
    -Dactivemq.conf="$HERE" -Dactivemq.data="$DIR/data" -Djava.io.tmpdir="$DIR/tmp" \
    -jar "$AMQ_JAR" start "xbean:file:$HERE/activemq.xml" >"$DIR/activemq.log" 2>&1 </dev/null &
  echo $! >"$PIDFILE"
  echo "broker starting, pid $!, log $DIR/activemq.log"
  ;;
wait)
  for _ in $(seq 1 120); do
    running || { echo "broker is not running; log:" >&2; tail -n 30 "$DIR/activemq.log" >&2 || true; exit 1; }
    if port_open 1883 && port_open 61616; then echo "broker ready"; exit 0; fi
    sleep 0.5
  done
  echo "broker did not open its ports in 60 s" >&2; exit 1
  ;;
stop)
  if ! running; then echo "broker not running"; rm -f "$PIDFILE"; exit 0; fi
  pid=$(cat "$PIDFILE"); kill "$pid"
  for _ in $(seq 1 30); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
  if kill -0 "$pid" 2>/dev/null; then kill -9 "$pid"; fi
  rm -f "$PIDFILE"; echo "broker stopped"
  ;;
publish)
  amq -jar "$AMQ_JAR" producer --brokerUrl tcp://localhost:61616 --destination topic://VirtualTopic.EntityChange \
    --persistent false --messageCount 1 --message "${2:?usage: run.sh publish TEXT}"
  ;;
*) echo "usage: $0 start|wait|stop|publish TEXT" >&2; exit 2 ;;
esac
