#!/usr/bin/env bash
# Spielt "codex app-server --stdio" für die Tests: je Zeile eine JSON-RPC-Nachricht, je Anfrage eine
# Antwortzeile mit derselben id. Mitteilungen (ohne id) bleiben unbeantwortet.
[[ "$1 $2" == "app-server --stdio" ]] || exit 2
# Die eigene Prozessnummer neben das Skript legen: der Test prüft damit, dass der Prozess endet.
echo $$ > "$(dirname "$0")/pid"
while IFS= read -r zeile; do
  [[ $zeile =~ \"id\":([0-9]+) ]] || continue
  id=${BASH_REMATCH[1]}
  [[ $zeile =~ \"method\":\"([^\"]+)\" ]] || continue
  case ${BASH_REMATCH[1]} in
    initialize)
      echo "{\"id\":$id,\"result\":{\"userAgent\":\"codex-test/0.0\"}}" ;;
    account/rateLimits/read)
      # Erst eine Mitteilung des Dienstes, dann die Antwort.
      echo '{"method":"account/rateLimits/updated","params":{}}'
      echo "{\"id\":$id,\"result\":{\"rateLimits\":{\"primary\":{\"usedPercent\":42,\"windowDurationMins\":300,\"resetsAt\":1760000000},\"secondary\":{\"usedPercent\":17.5,\"windowDurationMins\":10080,\"resetsAt\":1760500000},\"credits\":{\"hasCredits\":true,\"balance\":\"12.50\"},\"planType\":\"plus\"}}}" ;;
    *)
      echo "{\"id\":$id,\"error\":{\"code\":-32601,\"message\":\"unbekannte Methode\"}}" ;;
  esac
done
