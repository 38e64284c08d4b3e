#!/usr/bin/env bash
# Stand-in for Kaspersky's command-line scanner avp.com, which OptiCare PC's AvEngine starts when a
# Kaspersky product is registered with WMI. `SCAN <path>... /i0` walks what it names and prints one
# tab-separated line a file (date, file, "ok" or "detected", threat name); a file that holds the
# EICAR test string is detected. `/i2` deletes what is detected. /MEMORY, /STARTUP and /FIXDRIVES
# stand for /dev/shm, ~/.config/autostart and the user's home; a backslash in a path reads as a
# slash, as Windows reads it. stubs/env.sh puts it in stubs/build/Kaspersky, beside which a WMI
# instance can point.
[ "$1" = SCAN ] || { echo "Usage: avp.com SCAN <objet> [/i0|/i2]"; exit 1; }
shift
eicar='X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*'
cure=0; targets=()
for a in "$@"; do
  case "$a" in
    /i2) cure=1 ;;
    /i*) ;;
    /MEMORY) targets+=(/dev/shm) ;;
    /STARTUP) targets+=("$HOME/.config/autostart") ;;
    /FIXDRIVES) targets+=("$HOME") ;;
    *) targets+=("${a//\\//}") ;;
  esac
done
echo "AV bases release date: $(date -r "$0" '+%Y-%m-%d %H:%M:%S')"
found=0
while IFS= read -r -d '' f; do
  now=$(date '+%Y-%m-%d %H:%M:%S')
  if grep -qF -- "$eicar" "$f" 2>/dev/null; then
    found=$((found + 1))
    if [ $cure = 1 ] && rm -f -- "$f"; then printf '%s\t%s\tdetected\tEICAR-Test-File\tdeleted\n' "$now" "$f"
    else printf '%s\t%s\tdetected\tEICAR-Test-File\n' "$now" "$f"; fi
  else
    printf '%s\t%s\tok\n' "$now" "$f"
  fi
done < <(for t in "${targets[@]}"; do [ -e "$t" ] && find "$t" -type f -print0 2>/dev/null; done)
echo "Total detected: $found"
exit 0
