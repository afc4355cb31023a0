# Stand-in mail server for OneStep's failed-sample mail, on Debian's python3-aiosmtpd.
# It listens on 127.0.0.1 port 587 with STARTTLS (a self-signed localhost certificate that it makes
# at each start and adds to Mono's user trust store), accepts only the user and password it is
# started with, and saves every message it receives as a .eml file in the folder it is given.
# Usage (as root, for port 587): /usr/bin/python3 smtp_server.py FOLDER USER PASSWORD
import os
import signal
import ssl
import subprocess
import sys
import tempfile
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

folder, user, password = sys.argv[1], sys.argv[2].encode(), sys.argv[3].encode()
os.makedirs(folder, exist_ok=True)
# Mono's store names a certificate by its subject, so each one gets its own subject: one with the
# same subject as a stored one would replace it and then be removed with it.
keys = tempfile.mkdtemp()
cert, key = os.path.join(keys, "cert.pem"), os.path.join(keys, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key, "-out", cert,
                "-subj", "/O=OneStep mail stand-in %d/CN=localhost" % time.time_ns()], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(cert, key)


class SaveMessages:
    async def handle_DATA(self, server, session, envelope):
        count = len(os.listdir(folder))
        with open(os.path.join(folder, "%03d.eml" % (count + 1)), "wb") as message:
            message.write(envelope.original_content)
        return "250 OK"


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login == user and auth_data.password == password)


controller = Controller(SaveMessages(), hostname="127.0.0.1", port=587, tls_context=context, require_starttls=True,
                        authenticator=authenticate, auth_required=True)
controller.start()
print("SMTP stand-in listening on 127.0.0.1:587, saving to " + folder, flush=True)
signal.pause()
