#!/usr/bin/env bash
# Стенд: запуск лаунчера, как его запускает игрок, но против стендов на 127.0.0.1 вместо серверов игры:
# сервер обновлений stubs/UpdateServer.cs отдаёт папку файлов игры, три TLS-эхо socat стоят
# вместо игрового сервера (auth, account, game), лаунчер копируется в папку стенда и стартует
# с --root, --base, --pubkey, --tunnel и --tls-pin. Прочие параметры передаются лаунчеру.
# Использование: stubs/run.sh [--update-only | --tunnel-only | --no-update | --no-tunnel ...]
# Папка стенда — $BENCH (по умолчанию /tmp/destiny-bench), порты — $UPDATE_PORT и $GAME_PORTS.
set -eu
src=$(cd "$(dirname "$0")/.." && pwd)
bench=${BENCH:-/tmp/destiny-bench}
update_port=${UPDATE_PORT:-18080}
game_ports=${GAME_PORTS:-16014,16010,15191}

mkdir -p "$bench/server/lib/config" "$bench/game" "$bench/launcher"
if [ ! -f "$bench/server/lib/client.swf" ]; then
    # файлы игры на сервере: клиент, его настройки и файл в корне
    echo "client.swf (стенд)" > "$bench/server/lib/client.swf"
    echo '<list/>' > "$bench/server/lib/config/server_list.xml"
    echo "Destiny Online" > "$bench/server/readme.txt"
fi
[ -f "$bench/launcher/DestinyOnline.exe" ] || cp "$src"/src/bin/Debug/net48/* "$bench/launcher/"
[ -f "$bench/UpdateServer.exe" ] || mcs -out:"$bench/UpdateServer.exe" -r:System.Web.Extensions "$src/stubs/UpdateServer.cs"
[ -f "$bench/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 \
    -keyout "$bench/key.pem" -out "$bench/cert.pem" 2>/dev/null
pin=$(openssl x509 -in "$bench/cert.pem" -noout -fingerprint -sha256 | cut -d= -f2)

trap 'kill $(jobs -p) 2>/dev/null' EXIT
for p in ${game_ports//,/ }; do
    socat OPENSSL-LISTEN:$p,bind=127.0.0.1,reuseaddr,fork,cert="$bench/cert.pem",key="$bench/key.pem",verify=0 EXEC:cat &
done
mono "$bench/UpdateServer.exe" "$bench/server" "$update_port" "$bench/keys" > "$bench/server.log" 2>&1 &
for i in $(seq 100); do grep -q "Сервер обновлений" "$bench/server.log" 2>/dev/null && break; sleep 0.2; done
grep -q "Сервер обновлений" "$bench/server.log" || { cat "$bench/server.log"; exit 1; }

set +e
mono "$bench/launcher/DestinyOnline.exe" --root "$bench/game" --base "http://127.0.0.1:$update_port/" \
    --pubkey "$bench/keys/sign.pub.xml" --tunnel "127.0.0.1:$game_ports" --tls-pin "$pin" "$@"
code=$?
# после самообновления лаунчер перезапускается сам: ждём, пока он не закроется
while pgrep -f "$bench/launcher/DestinyOnline.exe" > /dev/null; do sleep 1; done
echo "лаунчер завершился с кодом $code"
exit $code
