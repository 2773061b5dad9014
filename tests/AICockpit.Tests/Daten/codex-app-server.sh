#!/usr/bin/env bash
# Spielt "codex app-server --stdio" für die Tests: je Zeile eine JSON-RPC-Nachricht, je Anfrage eine
# Antwortzeile mit derselben id. Mitteilungen (ohne id) bleiben unbeantwortet.
[[ "$1 $2" == "app-server --stdio" ]] || exit 2
# Die eigene Prozessnummer neben das Skript anhängen: der Test prüft damit, dass der Prozess endet
# und dass nur einer gestartet wurde.
echo $$ >> "$(dirname "$0")/pid"
bereit=
while IFS= read -r zeile; do
  [[ $zeile =~ \"method\":\"([^\"]+)\" ]] || continue
  methode=${BASH_REMATCH[1]}
  [[ $methode == initialized ]] && bereit=1
  [[ $zeile =~ \"id\":([0-9]+) ]] || continue
  id=${BASH_REMATCH[1]}
  # Vor der Mitteilung "initialized" beantwortet der Dienst nur "initialize".
  if [[ -z $bereit && $methode != initialize ]]; then
    echo "{\"id\":$id,\"error\":{\"code\":-32002,\"message\":\"nicht initialisiert\"}}"
    continue
  fi
  case $methode in
    initialize)
      # Liegt "langsam" neben dem Skript, dauert der Start eine Sekunde.
      [[ -e "$(dirname "$0")/langsam" ]] && sleep 1
      echo "{\"id\":$id,\"result\":{\"userAgent\":\"codex-test/0.0\"}}" ;;
    account/rateLimits/read)
      # Erst eine Mitteilung des Dienstes, dann die Antwort.
      echo '{"method":"account/rateLimits/updated","params":{}}'
      echo "{\"id\":$id,\"result\":{\"rateLimits\":{\"primary\":{\"usedPercent\":42,\"windowDurationMins\":300,\"resetsAt\":1760000000},\"secondary\":{\"usedPercent\":17.5,\"windowDurationMins\":10080,\"resetsAt\":1760500000},\"credits\":{\"hasCredits\":true,\"balance\":\"12.50\"},\"planType\":\"plus\"}}}" ;;
    *)
      echo "{\"id\":$id,\"error\":{\"code\":-32601,\"message\":\"unbekannte Methode\"}}" ;;
  esac
done
