#!/usr/bin/python3
"""Stands in for the desktop's D-Bus services that Deskfloof asks, where no Plasma session or
power-profiles-daemon runs (a test X server, CI):
  KWin's scripting  org.kde.KWin /Scripting, org.kde.kwin.Scripting: loadScript(s path, s name) -> i id,
                    unloadScript(s name) -> b, start(); a loaded script's org.kde.kwin.Script.run() sits
                    at /N, as on Plasma 6. It keeps what was loaded and runs no script: send the script's
                    reports yourself (gdbus call ... --method com.deskfloof.KWinBridge.windows '...').
  the screen saver  org.freedesktop.ScreenSaver at /org/freedesktop/ScreenSaver and /ScreenSaver:
                    GetActive -> b, SetActive(b) -> b, GetSessionIdleTime -> u (seconds since it started).
  power profiles    org.freedesktop.UPower.PowerProfiles at /org/freedesktop/UPower/PowerProfiles: its
                    ActiveProfile through org.freedesktop.DBus.Properties Get/Set/GetAll, on the system bus.
Their state changes only through those calls. Each method call that reaches it is printed on stdout.
Buses: DBUS_SESSION_BUS_ADDRESS, and DBUS_SYSTEM_BUS_ADDRESS for the system one.
Options: --no-kwin, --no-screensaver, --no-power leave that service out; --refuse-scripts makes loadScript
answer -1 (a KWin that refuses scripts); --idle-ms answers the idle time in milliseconds, as KDE does;
--screensaver-path P (repeatable) exports the screen saver only there."""
import argparse, time
import dbus, dbus.lowlevel, dbus.service, dbus.mainloop.glib
from gi.repository import GLib

SCRIPTING, SCRIPT, SAVER = "org.kde.kwin.Scripting", "org.kde.kwin.Script", "org.freedesktop.ScreenSaver"
PROFILES, PROPS = "org.freedesktop.UPower.PowerProfiles", "org.freedesktop.DBus.Properties"


class Script(dbus.service.Object):
    @dbus.service.method(SCRIPT)
    def run(self): pass


class Scripting(dbus.service.Object):
    def __init__(self, bus, refuse):
        super().__init__(bus, "/Scripting")
        self.bus, self.refuse, self.loaded, self.next = bus, refuse, {}, 0

    @dbus.service.method(SCRIPTING, in_signature="ss", out_signature="i")
    def loadScript(self, path, name):
        # KWin refuses a name that is already loaded.
        if self.refuse or name in self.loaded: return -1
        n, self.next = self.next, self.next + 1
        self.loaded[name] = Script(self.bus, f"/{n}")
        return n

    @dbus.service.method(SCRIPTING, in_signature="s", out_signature="b")
    def unloadScript(self, name):
        script = self.loaded.pop(name, None)
        if script: script.remove_from_connection()
        return script is not None

    @dbus.service.method(SCRIPTING)
    def start(self): pass


class ScreenSaver(dbus.service.Object):
    SUPPORTS_MULTIPLE_OBJECT_PATHS = True

    def __init__(self, bus, paths, millis):
        super().__init__()
        for p in paths: self.add_to_connection(bus, p)
        self.active, self.since, self.unit = False, time.monotonic(), 1000 if millis else 1

    @dbus.service.method(SAVER, out_signature="b")
    def GetActive(self): return self.active

    @dbus.service.method(SAVER, in_signature="b", out_signature="b")
    def SetActive(self, on):
        self.active = bool(on)
        return True

    @dbus.service.method(SAVER, out_signature="u")
    def GetSessionIdleTime(self): return int((time.monotonic() - self.since) * self.unit)


class PowerProfiles(dbus.service.Object):
    def __init__(self, bus):
        super().__init__(bus, "/org/freedesktop/UPower/PowerProfiles")
        self.profile = "balanced"

    @dbus.service.method(PROPS, in_signature="ss", out_signature="v")
    def Get(self, iface, name): return self.GetAll(iface)[name]

    @dbus.service.method(PROPS, in_signature="s", out_signature="a{sv}")
    def GetAll(self, iface):
        if iface != PROFILES: raise dbus.exceptions.DBusException("no such interface", name=PROPS + ".Error")
        return {"ActiveProfile": dbus.String(self.profile)}

    @dbus.service.method(PROPS, in_signature="ssv")
    def Set(self, iface, name, value):
        if (iface, name) != (PROFILES, "ActiveProfile") or value not in ("power-saver", "balanced", "performance"):
            raise dbus.exceptions.DBusException("read-only or invalid", name=PROPS + ".Error")
        self.profile = str(value)
        self.PropertiesChanged(PROFILES, {name: dbus.String(self.profile)}, [])

    @dbus.service.signal(PROPS, signature="sa{sv}as")
    def PropertiesChanged(self, iface, changed, invalidated): pass


def logCalls(_, msg):
    # gdbus introspects before each call; that is noise here.
    if isinstance(msg, dbus.lowlevel.MethodCallMessage) and not str(msg.get_interface()).endswith("Introspectable"):
        print(msg.get_path(), f"{msg.get_interface()}.{msg.get_member()}", *map(str, msg.get_args_list()), flush=True)
    return dbus.lowlevel.HANDLER_RESULT_NOT_YET_HANDLED


def claim(bus, name): return dbus.service.BusName(name, bus, do_not_queue=True)


ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
for flag in ("--no-kwin", "--no-screensaver", "--no-power", "--refuse-scripts", "--idle-ms"):
    ap.add_argument(flag, action="store_true")
ap.add_argument("--screensaver-path", action="append", dest="paths")
a = ap.parse_args()
dbus.mainloop.glib.DBusGMainLoop(set_as_default=True)
session, names, objects = dbus.SessionBus(), [], []
session.add_message_filter(logCalls)
if not a.no_kwin:
    names.append(claim(session, "org.kde.KWin")); objects.append(Scripting(session, a.refuse_scripts))
if not a.no_screensaver:
    names.append(claim(session, SAVER))
    objects.append(ScreenSaver(session, a.paths or ["/org/freedesktop/ScreenSaver", "/ScreenSaver"], a.idle_ms))
if not a.no_power:
    system = dbus.SystemBus()
    system.add_message_filter(logCalls)
    names.append(claim(system, PROFILES)); objects.append(PowerProfiles(system))
print("ready", flush=True)
GLib.MainLoop().run()
