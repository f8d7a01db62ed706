#!/usr/bin/env python3
"""Stand-in for Google's adb and fastboot (Android SDK Platform-Tools) with one Android TV behind them.

ADB Lab runs `adb.exe` / `fastboot.exe` as plain processes; this script is both (it looks at the
name it was started as). The TV is a JSON state file: properties, settings, packages (user/system,
enabled/disabled/removed, home and launcher activities, RAM), the preferred home, the boot mode
(device / recovery / bootloader / sideload / off), fastboot lock state and files on the device.
Every command reads and changes that state; nothing is canned.

State: $ADB_STANDIN_STATE, else ~/.cache/adb-standin/tv.json, first copied from tv.json beside
this script. Wi-Fi: `adb connect` succeeds only for the address in the state ("wifi", 127.0.0.1:5555).
"""
import fcntl, hashlib, json, os, re, shlex, shutil, struct, sys, time, zipfile, zlib

HERE = os.path.dirname(os.path.realpath(__file__))
STATE = os.environ.get("ADB_STANDIN_STATE") or os.path.expanduser("~/.cache/adb-standin/tv.json")
HOME_CAT = "android.intent.category.HOME"


def load():
    if not os.path.exists(STATE):
        os.makedirs(os.path.dirname(STATE), exist_ok=True)
        shutil.copy(os.path.join(HERE, "tv.json"), STATE)
    with open(STATE, encoding="utf-8") as f:
        return json.load(f)


def save(st):
    st["log"] = st["log"][-500:]
    tmp = STATE + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(st, f, indent=1)
    os.replace(tmp, STATE)


def files_dir():
    d = STATE + ".files"
    os.makedirs(d, exist_ok=True)
    return d


def log(st, tag, msg):
    st["log"].append(time.strftime("%m-%d %H:%M:%S.000") + " I/" + tag + ": " + msg)


# ------------------------------------------------------------------ device shell
def mem_avail(st):
    used = sum(p.get("ram_kb", 0) for p in st["packages"].values() if p["state"] == "enabled")
    return max(0, st["mem"]["total_kb"] - st["mem"]["base_kb"] - used)


def pm_list(st, flags):
    out = []
    for name, p in sorted(st["packages"].items()):
        if p["state"] == "removed" and "-u" not in flags: continue
        if "-3" in flags and p["system"]: continue
        if "-s" in flags and not p["system"]: continue
        if "-d" in flags and p["state"] != "disabled": continue
        if "-e" in flags and p["state"] != "enabled": continue
        out.append("package:" + name)
    return "\n".join(out), 0


def homes(st):
    return [n + "/" + p["home"] for n, p in sorted(st["packages"].items()) if p.get("home") and p["state"] == "enabled"]


def pkg(st, name):
    p = st["packages"].get(name)
    if p is None: raise ShErr("Error: Unknown package: " + name, 1)
    return p


def set_home(st, comp):
    if comp not in homes(st): return "Error: " + comp + " is not an enabled home activity", 1
    st["home"] = comp
    log(st, "PackageManager", "preferred home set to " + comp)
    return "Success", 0


class ShErr(Exception):
    def __init__(self, msg, code): super().__init__(msg); self.msg, self.code = msg, code


def run_one(st, argv):
    c, a = argv[0], argv[1:]
    if c == "getprop":
        return (st["props"].get(a[0], "") if a else "\n".join("[%s]: [%s]" % kv for kv in sorted(st["props"].items()))), 0
    if c == "wm" and a[:1] == ["size"]:
        return "Physical size: " + st["screen"], 0
    if c == "settings" and len(a) >= 3:
        ns = st["settings"].setdefault(a[1], {})
        if a[0] == "get": return ns.get(a[2], "null"), 0
        if a[0] == "put" and len(a) >= 4:
            ns[a[2]] = a[3]; log(st, "SettingsProvider", "%s %s=%s" % (a[1], a[2], a[3])); return "", 0
    if c == "pm" and a:
        v, rest = a[0], [x for x in a[1:] if x not in ("--user", "0", "-k")]
        if v == "list" and a[1:2] == ["packages"]: return pm_list(st, a[2:])
        if v in ("disable-user", "disable") and rest:
            pkg(st, rest[0])["state"] = "disabled"; log(st, "PackageManager", "disabled " + rest[0])
            return "Package %s new state: disabled-user" % rest[0], 0
        if v == "enable" and rest:
            p = pkg(st, rest[0])
            if p["state"] == "removed": raise ShErr("Error: package " + rest[0] + " is not installed for user 0", 1)
            p["state"] = "enabled"; log(st, "PackageManager", "enabled " + rest[0])
            return "Package %s new state: enabled" % rest[0], 0
        if v == "uninstall" and rest:
            pkg(st, rest[0])["state"] = "removed"; log(st, "PackageManager", "removed for user 0: " + rest[0]); return "Success", 0
        if v == "clear" and rest:
            pkg(st, rest[0]); log(st, "PackageManager", "cleared data of " + rest[0]); return "Success", 0
        if v == "path" and rest:
            return "package:" + apk_path(rest[0], pkg(st, rest[0])), 0
        if v == "set-home-activity" and rest: return set_home(st, rest[0])
    if c == "cmd" and a[:1] == ["package"] and len(a) >= 2:
        v = a[1]
        if v in ("resolve-activity", "query-activities") and HOME_CAT in a:
            hs = homes(st)
            if v == "query-activities": return "\n".join(hs), 0
            pick = st.get("home") if st.get("home") in hs else (hs[0] if len(hs) == 1 else "android/com.android.internal.app.ResolverActivity")
            return "priority=0 preferredOrder=0 match=0x108000 specificIndex=-1 isDefault=true\n" + pick, 0
        if v == "set-home-activity" and len(a) >= 3: return set_home(st, a[-1])
        if v == "install-existing" and len(a) >= 3:
            pkg(st, a[2])["state"] = "enabled"; log(st, "PackageManager", "install-existing " + a[2])
            return "Package %s installed for user: 0" % a[2], 0
    if c == "am" and a[:1] == ["force-stop"] and len(a) >= 2:
        pkg(st, a[1]); log(st, "ActivityManager", "Force stopping " + a[1]); return "", 0
    if c == "am" and a[:1] == ["start"]:
        log(st, "ActivityManager", "START " + " ".join(a[1:])); return "Starting: Intent { act=%s }" % (a[2] if len(a) > 2 else ""), 0
    if c == "monkey" and "-p" in a:
        name = a[a.index("-p") + 1]
        p = st["packages"].get(name)
        if not p or p["state"] != "enabled" or not p.get("launch"):
            return "** No activities found to run, monkey aborted.", 0
        log(st, "ActivityManager", "START " + name + "/" + p["launch"]); return "Events injected: 1", 0
    if c == "input" and len(a) >= 2 and a[0] in ("keyevent", "text"):
        log(st, "InputDispatcher", a[0] + " " + " ".join(a[1:])); return "", 0
    if c == "cat" and a == ["/proc/meminfo"]:
        t = st["mem"]["total_kb"]; av = mem_avail(st)
        return "MemTotal:       %d kB\nMemFree:        %d kB\nMemAvailable:   %d kB" % (t, av // 2, av), 0
    if c == "df" and a == ["/data"]:
        d = st["data"]; used = d["used_kb"] + sum(p.get("data_kb", 0) for p in st["packages"].values() if p["state"] != "removed")
        return ("Filesystem     1K-blocks    Used Available Use%% Mounted on\n/dev/block/dm-5 %d %d %d %d%% /data"
                % (d["total_kb"], used, d["total_kb"] - used, used * 100 // d["total_kb"])), 0
    if c == "screencap" and a[:1] == ["-p"] and len(a) >= 2:
        w, h = (int(x) for x in st["screen"].split("x"))
        with open(local(a[1]), "wb") as f: f.write(png(w // 8, h // 8))
        return "", 0
    if c == "rm" and a:
        if os.path.exists(local(a[-1])): os.remove(local(a[-1])); return "", 0
        raise ShErr("rm: %s: No such file or directory" % a[-1], 1)
    if c == "dumpsys" and a[:1] == ["package"] and len(a) >= 2:
        p = pkg(st, a[1])
        return ("    versionCode=%d minSdk=21 targetSdk=%s\n    versionName=%s\n    firstInstallTime=2024-01-01 10:00:00\n"
                "    lastUpdateTime=2024-01-01 10:00:00" % (p.get("version", 1), st["props"]["ro.build.version.sdk"], p.get("version_name", "1.0"))), 0
    if c == "which" and a == ["su"]:
        return ("/system/xbin/su", 0) if st.get("rooted") else ("", 1)
    if c == "su":
        if not st.get("rooted"): raise ShErr("/system/bin/sh: su: inaccessible or not found", 127)
        return "uid=0(root) gid=0(root) groups=0(root) context=u:r:magisk:s0", 0
    if c == "reboot" and a == ["-p"]:
        st["mode"] = "off"; st["connected"] = []; return "", 0
    if c == "id":
        return "uid=2000(shell) gid=2000(shell)", 0
    raise ShErr("/system/bin/sh: %s: inaccessible or not found" % c, 127)


def grep(text, argv):
    pats = [argv[i + 1] for i, x in enumerate(argv[:-1]) if x == "-e"] or argv[1:2]
    return "\n".join(l for l in text.split("\n") if any(p in l for p in pats))


def shell(st, line):
    out, code = [], 0
    for cmd in [c for c in re.split(r";(?=(?:[^']*'[^']*')*[^']*$)", line) if c.strip()]:
        parts = cmd.split("|")
        try:
            text, code = run_one(st, shlex.split(parts[0]))
            for p in parts[1:]:
                g = shlex.split(p)
                if g[:1] == ["grep"]: text = grep(text, g)
        except ShErr as e:
            text, code = e.msg, e.code
        except (IndexError, ValueError):
            text, code = "/system/bin/sh: syntax error: " + cmd.strip(), 2
        if text: out.append(text)
    return "\n".join(out), code


def local(remote):
    return os.path.join(files_dir(), hashlib.sha1(remote.encode()).hexdigest())


def apk_path(name, p):
    return "/system/app/%s/%s.apk" % (name.split(".")[-1], name.split(".")[-1]) if p["system"] else "/data/app/%s-1/base.apk" % name


def png(w, h):
    raw = b"".join(b"\x00" + bytes((20, 30, 40)) * w for _ in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xFFFFFFFF)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def manifest_apk(name, home=None, launch=".MainActivity"):
    cats = ('<category android:name="%s" />' % HOME_CAT if home else "") + '<category android:name="android.intent.category.LEANBACK_LAUNCHER" />'
    return ('<manifest package="%s"><application><activity android:name="%s"><intent-filter>'
            '<action android:name="android.intent.action.MAIN" />%s</intent-filter></activity></application></manifest>'
            % (name, home or launch, cats))


# ------------------------------------------------------------------ host commands
def install(st, path):
    try:
        with zipfile.ZipFile(path) as z: man = z.read("AndroidManifest.xml").decode("utf-8")
    except (OSError, KeyError, zipfile.BadZipFile):
        return "Performing Streamed Install\nadb: failed to install %s: Failure [INSTALL_PARSE_FAILED_NOT_APK]" % path, 1
    except UnicodeDecodeError:
        return "adb: failed to install %s: Failure [INSTALL_FAILED_INTERNAL_ERROR: stand-in reads text manifests only]" % path, 1
    m = re.search(r'package="([\w.]+)"', man)
    if not m: return "adb: failed to install %s: Failure [INSTALL_PARSE_FAILED_MANIFEST_MALFORMED]" % path, 1
    name = m.group(1)
    acts = re.findall(r'<activity android:name="([\w.$]+)"(.*?)</activity>', man, re.S)
    home = next((a for a, body in acts if HOME_CAT in body), None)
    launch = next((a for a, body in acts if "LAUNCHER" in body), None)
    old = st["packages"].get(name, {})
    if old.get("system"): return "adb: failed to install: Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE]", 1
    shutil.copy(path, local(apk_path(name, {"system": False})))
    st["packages"][name] = {"system": False, "state": "enabled", "home": home, "launch": launch,
                            "ram_kb": 40000, "data_kb": os.path.getsize(path) // 1024 + 1}
    log(st, "PackageManager", "installed " + name)
    return "Performing Streamed Install\nSuccess", 0


def pull(st, remote, dest):
    src = local(remote)
    m = re.match(r"^/(?:system/app/[^/]+/[^/]+|data/app/([\w.]+)-1/base)\.apk$", remote)
    if not os.path.exists(src) and m:
        name = m.group(1) or next((n for n, p in st["packages"].items() if apk_path(n, p) == remote), None)
        if name:
            with zipfile.ZipFile(src, "w") as z: z.writestr("AndroidManifest.xml", manifest_apk(name, st["packages"][name].get("home")))
    if not os.path.exists(src): return "adb: error: failed to stat remote object '%s': No such file or directory" % remote, 1
    if os.path.isdir(dest): dest = os.path.join(dest, os.path.basename(remote))
    shutil.copy(src, dest)
    n = os.path.getsize(dest)
    return "%s: 1 file pulled, 0 skipped. 12.3 MB/s (%d bytes in 0.001s)" % (remote, n), 0


def devices(st):
    rows = []
    if st["mode"] in ("device", "recovery", "sideload", "unauthorized"):
        rows.append(st["usb"] + "\t" + st["mode"])
    if st["mode"] == "device":
        rows += [s + "\tdevice" for s in st["connected"]]
    return rows


def adb(st, args):
    serial = None
    if args[:1] == ["-s"]: serial, args = args[1], args[2:]
    if not args: return "Android Debug Bridge version 1.0.41 (stand-in)", 1
    c, a = args[0], args[1:]
    if c == "devices": return "\n".join(["List of devices attached"] + devices(st)), 0
    if c == "connect" and a:
        t = a[0] if ":" in a[0] else a[0] + ":5555"
        if t != st["wifi"] or st["mode"] != "device": return "failed to connect to '%s': Connection refused" % t, 1
        if t not in st["connected"]: st["connected"].append(t)
        return "connected to " + t, 0
    if c == "disconnect":
        st["connected"] = [x for x in st["connected"] if a and x != a[0]]
        return "disconnected " + (a[0] if a else "everything"), 0
    online = [r.split("\t") for r in devices(st)]
    target = next((r for r in online if r[0] == serial), None) if serial else (online[0] if len(online) == 1 else None)
    if target is None:
        return ("adb: device '%s' not found" % serial) if serial else "adb: no devices/emulators found" if not online else "adb: more than one device/emulator", 1
    if target[1] == "unauthorized": return "adb: device unauthorized.\nThis adb server's $ADB_VENDOR_KEYS is not set", 1
    if c == "reboot":
        st["mode"] = {"": "device", "recovery": "recovery", "bootloader": "bootloader", "sideload": "sideload"}.get(a[0] if a else "", "device")
        if st["mode"] != "device": st["connected"] = []
        log(st, "ShutdownThread", "reboot " + (a[0] if a else "")); return "", 0
    if c == "sideload" and a:
        if target[1] != "sideload": return "adb: sideload connection failed: closed", 1
        if not zipfile.is_zipfile(a[0]): return "adb: failed to read %s: not an update package" % a[0], 1
        st["mode"] = "device"; log(st, "recovery", "installed update " + os.path.basename(a[0]))
        return "serving: '%s'  (~100%%)\nTotal xfer: 1.00x" % a[0], 0
    if target[1] != "device": return "adb: error: device is in %s mode" % target[1], 1
    if c == "shell": return shell(st, " ".join(a))
    if c == "install": return install(st, a[-1])
    if c == "uninstall" and a:
        p = st["packages"].get(a[-1])
        if not p or p["system"]: return "Failure [DELETE_FAILED_INTERNAL_ERROR]", 1
        del st["packages"][a[-1]]; log(st, "PackageManager", "uninstalled " + a[-1]); return "Success", 0
    if c == "pull" and len(a) >= 2: return pull(st, a[0], a[1])
    if c == "logcat": return "\n".join(st["log"]), 0
    return "adb: unknown command " + c, 1


def fastboot(st, args):
    if st["mode"] != "bootloader":
        return ("", 0) if args[:1] == ["devices"] else ("< waiting for any device >", 1)
    c, a = args[0] if args else "", args[1:]
    fb = st["fastboot"]
    if c == "devices": return st["usb"] + "\tfastboot", 0
    if c == "getvar" and a:
        v = {"unlocked": "yes" if fb["unlocked"] else "no", "product": fb["product"]}.get(a[0], "")
        return "%s: %s\nFinished. Total time: 0.001s" % (a[0], v), 0
    if (c == "flashing" and a == ["unlock"]) or (c == "oem" and a == ["unlock"]):
        if st["settings"].get("global", {}).get("oem_unlock_enabled") != "1":
            return "FAILED (remote: 'Flashing Unlock is not allowed')\nfastboot: error: Command failed", 1
        fb["unlocked"] = True
        st["props"].update({"ro.boot.flash.locked": "0", "ro.boot.verifiedbootstate": "orange"})
        return "OKAY [  0.041s]\nFinished. Total time: 0.041s", 0
    if c == "flash" and len(a) >= 2:
        if not fb["unlocked"]: return "FAILED (remote: 'Flashing is not allowed in Lock State')", 1
        data = open(a[1], "rb").read()
        fb[a[0]] = hashlib.sha256(data).hexdigest()
        if a[0] == "boot": st["rooted"] = b"magisk" in data.lower()
        return "Sending '%s' (%d KB) OKAY\nWriting '%s' OKAY\nFinished. Total time: 0.100s" % (a[0], len(data) // 1024, a[0]), 0
    if c == "reboot":
        st["mode"] = "device"; return "Rebooting OKAY\nFinished. Total time: 0.001s", 0
    return "fastboot: usage: unknown command " + c, 1


def main():
    fast = os.path.basename(sys.argv[0]).lower().startswith("fastboot")
    os.makedirs(os.path.dirname(STATE), exist_ok=True)
    with open(STATE + ".lock", "w") as lk:
        fcntl.flock(lk, fcntl.LOCK_EX)
        st = load()
        out, code = (fastboot if fast else adb)(st, sys.argv[1:])
        save(st)
    (sys.stderr if fast else sys.stdout).write(out + ("\n" if out else ""))
    sys.exit(code)


if __name__ == "__main__":
    main()
