#!/usr/bin/env python3
"""Publishes a game folder as a release on the GitHub stand-in (server.py), as the launcher reads it.

    python3 publish.py ROOT GAME_FOLDER VERSION [--previous PREVIOUS_GAME_FOLDER]

Writes update-manifest.json and the game's files spread over exactly 11 ZIP assets under the
release tag v<VERSION>, and the release index game-release.json. With --previous, it also
publishes a patch ZIP from that release's folder to this one and lists it under patches.
"""
import argparse, hashlib, json, os, zipfile

REPO = "sample-studio/grandtheftaus-site"
GAME_ID = "grand-theft-aus-2"
ASSEMBLY = "GrandTheftAus_Data/Managed/Assembly-CSharp.dll"
ASSETS = 11


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def game_files(folder):
    """Maps each file's path, relative with '/', to its bytes; an old manifest is left out."""
    files = {}
    for base, _, names in os.walk(folder):
        for name in names:
            path = os.path.relpath(os.path.join(base, name), folder).replace(os.sep, "/")
            if path != "update-manifest.json":
                with open(os.path.join(base, name), "rb") as f:
                    files[path] = f.read()
    return dict(sorted(files.items()))


def write_zip(path, members):
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in members:
            archive.writestr(name, data)
    with open(path, "rb") as f:
        data = f.read()
    return {"size": len(data), "sha256": sha256(data)}


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("root")
    parser.add_argument("game_folder")
    parser.add_argument("version")
    parser.add_argument("--previous")
    args = parser.parse_args()

    tag = "v" + args.version
    release_dir = os.path.join(args.root, "github.com", REPO, "releases", "download", tag)
    index_dir = os.path.join(args.root, "raw.githubusercontent.com", REPO, "main", "downloads")
    os.makedirs(release_dir, exist_ok=True)
    os.makedirs(index_dir, exist_ok=True)
    url = "https://github.com/%s/releases/download/%s/" % (REPO, tag)

    files = game_files(args.game_folder)
    manifest = json.dumps({"gameId": GAME_ID, "version": args.version,
                           "files": [{"path": p, "size": len(d), "sha256": sha256(d)} for p, d in files.items()]},
                          indent=2).encode()
    members = [("update-manifest.json", manifest)] + list(files.items())
    assets = []
    for number in range(ASSETS):
        name = "game-part-%02d.zip" % (number + 1)
        asset = write_zip(os.path.join(release_dir, name), members[number::ASSETS])
        assets.append(dict(name=name, url=url + name, **asset))

    patches = []
    if args.previous:
        previous = game_files(args.previous)
        changed = [(p, d) for p, d in files.items() if previous.get(p) != d] + [("update-manifest.json", manifest)]
        spec = {"version": args.version, "supportedAssemblies": [sha256(previous[ASSEMBLY])],
                "files": [{"path": p, "sha256": sha256(d)} for p, d in changed]}
        name = "patch-%s.zip" % args.version
        patch = write_zip(os.path.join(release_dir, name),
                          [("patch.json", json.dumps(spec, indent=2).encode())] + [("payload/" + p, d) for p, d in changed])
        patches.append(dict(file=name, version=args.version, url=url + name,
                            supportedAssemblies=spec["supportedAssemblies"], **patch))

    with open(os.path.join(index_dir, "game-release.json"), "w") as f:
        json.dump({"version": args.version, "releaseTag": tag, "files": assets, "patches": patches}, f, indent=2)
    print("published %s: %d files in %d assets, %d patch(es)" % (tag, len(files), ASSETS, len(patches)))


if __name__ == "__main__":
    main()
