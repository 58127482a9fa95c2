#!/bin/bash
# Stand-in for the product's release pipeline: builds the launcher and the starter, bundles the launcher into its one
# native executable, and lays out from that build an install root and the update server's data: version
# information, a launcher update, the full game, a patch from the older game and a repair kit.
# Usage: stubs/release.sh [OUT]   (default OUT: out/ in the repository)
# UPDATE_SERVER_PORT (default 18080) is the port on 127.0.0.1 that the URLs name.
# Hidden names are their placeholders (StringDecoder.amx ids).
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
out=$(mkdir -p "${1:-$repo/out}" && cd "${1:-$repo/out}" && pwd)
url=http://127.0.0.1:${UPDATE_SERVER_PORT:-18080}

content=1200106622   # the launcher's content folder
exe=1200106996       # the launcher's executable
settings=1200106510  # settings file (launcher and game)
list=1200106158      # checksum list (launcher and game)
tool=1200106117      # the patch tool
gamedir=1200106868   # the game folder
gameexe=1200106204   # the game's executable
repair=1200106090    # the repair kit config's suffix
starter_exe=$(sed -n 's/.*"\([^"]*\.exe\)".*/\1/p' "$repo/Start/src/Program.cs")

dotnet build "$repo/stubs/Player/Player.csproj" -c Release -o "$out/build/player" -nologo -v q
dotnet build "$repo/Start/Start.csproj" -c Release -o "$out/build/start" -nologo -v q
mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config --deps \
    -L "$out/build/player" -L /usr/lib/mono/4.5 -o "$out/build/$exe" "$out/build/player/Player.exe" >/dev/null

rm -rf "$out/root" "$out/server" "$out/games" "$out/work"
mkdir -p "$out/root/Launcher" "$out/server" "$out/games" "$out/work"

# sha256sum's lines for every file of a folder but the list itself.
write_list() {
    (cd "$1" && find . -type f ! -name "$list" | sed 's#^\./##' | sort | while read -r f; do sha256sum "$f"; done > "$list")
}

launcher_folder() { # folder version
    mkdir -p "$1"
    cp "$out/build/$exe" "$1/$exe"
    cp "$repo/stubs/hpatchz" "$1/$tool"
    printf '{ "version": %d, "urlVersionLatest": "%s/version" }\n' "$2" "$url" > "$1/$settings"
    write_list "$1"
}

game_folder() { # folder version
    mkdir -p "$1/data"
    cp "$repo/stubs/game" "$1/$gameexe"
    printf '{ "version": %d }\n' "$2" > "$1/$settings"
    for i in 1 2 3; do
        { for n in $(seq 1 200); do echo "level $i line $n version $(( n % 7 == 0 ? $2 : 1 ))"; done; } > "$1/data/level$i.dat"
    done
    write_list "$1"
}

pack() { # archive folder
    (cd "$2" && 7z a -bd -y "$1" . >/dev/null)
}

# The install root: the starter, its Launcher folder, and the launcher's content folder.
cp "$out/build/start/Start.exe" "$out/root/"
cp "$out/build/$exe" "$out/root/Launcher/$starter_exe"
launcher_folder "$out/root/$content" 1

# The launcher update: the launcher's folder at version 2.
launcher_folder "$out/work/launcher2" 2
pack "$out/server/launcher.7z" "$out/work/launcher2"

# The game at versions 1 and 2 (copies for tests in games/), the full game (latest), the patch 1 -> 2, a repair kit
# for each version.
game_folder "$out/games/1" 1
game_folder "$out/games/2" 2
pack "$out/server/game.7z" "$out/games/2"
mkdir -p "$out/work/patch1"
(cd "$out/games/2" && find . -type f | sed 's#^\./##') | while read -r f; do
    if ! cmp -s "$out/games/1/$f" "$out/games/2/$f"; then
        mkdir -p "$(dirname "$out/work/patch1/$f")"
        bsdiff "$out/games/1/$f" "$out/games/2/$f" "$out/work/patch1/$f"
    fi
done
pack "$out/server/patch1.7z" "$out/work/patch1"
printf '{ "url": "%s/patch1.7z", "filesize": %d }\n' "$url" "$(stat -c %s "$out/server/patch1.7z")" > "$out/server/patch1"
for version in 1 2; do
    pack "$out/server/repair$version.7z" "$out/games/$version"
    printf '{ "url": "%s/repair%d.7z", "filesize": %d }\n' "$url" "$version" "$(stat -c %s "$out/server/repair$version.7z")" > "$out/server/patch$version$repair"
done

cat > "$out/server/version" <<JSON
{
    "versionLauncherLatest": 1,
    "versionGameLatest": 2,
    "urlLauncherFull": "$url/launcher.7z",
    "checksumLauncherFull": "$(sha256sum "$out/server/launcher.7z" | cut -d' ' -f1)",
    "urlGameFull": "$url/game.7z",
    "filesizeGameFull": $(stat -c %s "$out/server/game.7z"),
    "urlPatchConfig": "$url/patch"
}
JSON
rm -rf "$out/work"
echo "release: $out (install root: root/, server data: server/, game versions: games/)"
