#!/usr/bin/env python3
"""Stand-in for the Galdevia Equinox softphone's client pipe, which SetupTool's call control talks to.

It listens on the named pipe GaldeviaCSDK-<user> as Mono makes a named pipe on Linux: the Unix socket
$TMPDIR/CoreFxPipe_GaldeviaCSDK-<user> (TMPDIR defaults to /tmp). Messages both ways are JSON objects
ended by NUL; the ones sent from here end with a newline before the NUL, as SetupTool reads lines.
It answers RegisterRequest, ActiveAudioDeviceRequest (with the audio device set by "device"),
GetCallsRequest and the call requests (accept, terminate, ignore, hold, mute). Every change of a call
is sent as an UpdatedEvent to every registered client; UnregisterRequest ends that client's session.
Each request is printed as "request <name> [<callId>] [muted=..|held=..]".
Commands on stdin, from an operator or a test:
  incoming [name]         a new incoming call rings; prints "call <id>"
  outgoing [name]         a new outgoing call (remote alerting); prints "call <id>"
  <state> <id>            the call goes to that state (established, held, ended, remote_alerting...)
  muted <id> true|false   the call is muted or not
  device [name]           the audio device the softphone uses (none without a name)
  error <code>            sends an error (500: there is no established call)
Usage: equinox.py [--user NAME]   (default: $USER; "listening <path>" is printed first)
"""
import argparse, json, os, socket, sys, threading

PREFIX = "vnd.galdevia.clientresources."
CALL = PREFIX + "Call.v1"
lock = threading.RLock()
clients = []                # the registered sessions
calls = {}                  # callId -> call
state = {"device": "", "next": 1}


def say(text):
    with lock:
        print(text, flush=True)


def send(conn, name, body):
    try:
        conn.sendall((json.dumps({PREFIX + name: body}) + "\n\0").encode())
    except OSError:
        pass


def updated(call):
    for conn in list(clients):
        send(conn, "call.UpdatedEvent.v1", {CALL: dict(call)})
    if call["callState"] in ("ended", "ignored"):
        calls.pop(call["callId"], None)


def new_call(call_state, name):
    call = {"callId": state["next"], "callState": call_state, "muted": False, "remote": False,
            "remoteIdentityPrivacy": False, "remotePartyName": name, "remotePartyNumber": "", "subject": ""}
    state["next"] += 1
    calls[call["callId"]] = call
    say("call %d" % call["callId"])
    updated(call)


def request(conn, name, body):
    call = calls.get(int(body.get("callId", 0) or 0))
    short = name.split(".")[-2]
    flag = "".join(" %s=%s" % (k, body[k]) for k in ("muted", "held") if k in body)
    say("request %s%s%s" % (short, " %s" % body["callId"] if "callId" in body else "", flag))
    tran = {"transactionId": body.get("transactionId")}
    if short == "RegisterRequest":
        clients.append(conn)
        send(conn, "RegisterResponse.v1", tran)
    elif short == "UnregisterRequest":
        return False
    elif short == "ActiveAudioDeviceRequest":
        device = {"deviceName": state["device"]}
        send(conn, "call.ActiveAudioDeviceResponse.v1", dict(tran, playbackDevice=device, recordingDevice=device))
    elif short == "GetCallsRequest":
        send(conn, "call.GetCallsResponse.v1", dict(tran, **{CALL: list(calls.values())}))
    elif call is not None:
        changes = {"AcceptRequest": {"callState": "established"}, "TerminateRequest": {"callState": "ended"},
                   "IgnoreRequest": {"callState": "ignored"},
                   "HoldRequest": {"callState": "held" if body.get("held") == "true" else "established"},
                   "MuteRequest": {"muted": body.get("muted") == "true"}}.get(short)
        if changes:
            call.update(changes)
            updated(call)
    return True


def session(conn):
    data = b""
    try:
        while True:
            chunk = conn.recv(4096)
            if not chunk:
                break
            data += chunk
            while b"\0" in data:
                message, data = data.split(b"\0", 1)
                if message.strip():
                    (name, body), = json.loads(message.decode()).items()
                    with lock:
                        going_on = request(conn, name, body)
                    if not going_on:
                        return
    except (OSError, ValueError):
        pass
    finally:
        with lock:
            if conn in clients:
                clients.remove(conn)
        conn.close()


def command(words):
    if words[0] in ("incoming", "outgoing"):
        new_call("alerting" if words[0] == "incoming" else "remote alerting", " ".join(words[1:]) or "caller")
    elif words[0] == "device":
        state["device"] = " ".join(words[1:])
    elif words[0] == "error":
        for conn in list(clients):
            send(conn, "Error.v1", {"errorCode": int(words[1]), "errorMessage": "error " + words[1], "displayMessage": ""})
    elif words[0] == "muted" and int(words[1]) in calls:
        calls[int(words[1])]["muted"] = words[2] == "true"
        updated(calls[int(words[1])])
    elif len(words) == 2 and words[1].isdigit() and int(words[1]) in calls:
        calls[int(words[1])]["callState"] = words[0].replace("_", " ")
        updated(calls[int(words[1])])
    else:
        say("unknown command: " + " ".join(words))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--user", default=os.environ.get("USER", ""))
    args = parser.parse_args()
    path = os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_GaldeviaCSDK-" + args.user)
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    server.listen()
    say("listening " + path)

    def accept():
        while True:
            conn, _ = server.accept()
            threading.Thread(target=session, args=(conn,), daemon=True).start()

    threading.Thread(target=accept, daemon=True).start()
    for line in sys.stdin:
        if line.split():
            with lock:
                command(line.split())
    os.unlink(path)


if __name__ == "__main__":
    main()
