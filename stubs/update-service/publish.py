#!/usr/bin/env python3
# Publisher of the stand-in update service: turns a game folder into the files the launcher's
# update folder holds, Cydanor-<build>-Win64.zip and a latest.json signed with signing-key.pem, the
# private half of src/verification.xml, so that Release.Read accepts it unchanged.
# Usage: publish.py GAME_FOLDER BUILD NAME RELEASE_FOLDER
import base64, hashlib, json, os, subprocess, sys, zipfile

game, build, name, release = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]
here = os.path.dirname(os.path.abspath(__file__))
# Forward-slash paths relative to the game folder, in the ordinal order Release.TreeHash uses.
files = sorted(os.path.relpath(os.path.join(d, f), game).replace(os.sep, "/") for d, _, fs in os.walk(game) for f in fs)
digest = lambda data: hashlib.sha256(data).hexdigest().upper()
read = lambda path: open(path, "rb").read()
os.makedirs(release, exist_ok=True)
archive = os.path.join(release, "Cydanor-%d-Win64.zip" % build)
# Each subfolder gets its own folder entry first, as common zip tools write them.
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as package:
    for d in sorted(os.path.relpath(d, game) for d, _, _ in os.walk(game) if d != game): package.write(os.path.join(game, d), d)
    for f in files: package.write(os.path.join(game, f), f)
record = {"build": build, "name": name, "bytes": os.path.getsize(archive), "archiveHash": digest(read(archive)),
          "gameHash": digest("".join("%s %s\n" % (digest(read(os.path.join(game, f))), f) for f in files).encode("utf-8"))}
# The same text Release.SignedBytes builds, signed with RSA PKCS#1 v1.5 over its SHA-256.
signed = "Cydanor/Highwater/Online/Win64/2\n%(build)d\n%(name)s\n%(bytes)d\n%(archiveHash)s\n%(gameHash)s\n" % record
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(here, "signing-key.pem")], input=signed.encode("ascii"), capture_output=True, check=True).stdout
record["signature"] = base64.b64encode(signature).decode("ascii")
with open(os.path.join(release, "latest.json"), "w") as out: json.dump(record, out)
print("published %s build %d to %s" % (name, build, release))
