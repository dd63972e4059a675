#!/usr/bin/env bash
# Installs (when missing) and starts the servers that the jobs need, each only when its port
# doesn't answer yet: memcached on 127.0.0.1:11211, RabbitMQ on 5672, and the MongoDB stand-in
# stubs/MongoServer on 127.0.0.1:27017.
set -e
cd "$(dirname "$0")"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
missing=""
command -v memcached >/dev/null || missing="$missing memcached"
command -v rabbitmq-server >/dev/null || missing="$missing rabbitmq-server"
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing </dev/null
fi
up 11211 || memcached -d -u root -l 127.0.0.1 -p 11211
if ! up 5672; then
  RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 rabbitmq-server -detached
  # await_startup refuses until the detached node has registered, so it is asked again
  for i in $(seq 60); do rabbitmqctl await_startup >/dev/null 2>&1 && break; sleep 2; done
fi
if ! up 27017; then
  dotnet build stubs/MongoServer -c Release -o stubs/MongoServer/out
  nohup dotnet stubs/MongoServer/out/MongoServer.dll >/tmp/mongoserver.log 2>&1 </dev/null &
  for i in $(seq 50); do up 27017 && break; sleep 0.2; done
fi
