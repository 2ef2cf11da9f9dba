#!/usr/bin/python3
# Stand-in for the PEC provider and the SdI (Sistema di Interscambio), for tests on localhost only.
# SMTP with implicit TLS and with STARTTLS, AUTH PLAIN/LOGIN against the passwd file of the dovecot
# that start.sh configures. Each accepted message is filed in the recipients' Maildirs inside a PEC
# transport envelope, and the sender's mailbox gets the PEC receipts (daticert.xml, root <postacert>).
# A message to an SdI address has each attached FatturaPA file checked; the sender then gets from
# the SdI a RicevutaConsegna or a NotificaScarto for that file (*.p7m inside postacert.eml), and a
# PECDestinatario that is a local account gets the invoice with its metadata file, as from the SdI.
# FATTURAPA_SDI_P7M=cms makes each notification a CMS SignedData (else the .p7m holds the XML
# itself, which is what the App's SdiRejectionReader parses); FATTURAPA_SDI_DATICERT=1 adds a
# daticert.xml to the SdI's envelopes.
import asyncio, base64, email, email.policy, hashlib, json, logging, os, re, socket, ssl, subprocess, time, uuid, warnings
from datetime import datetime
from email.utils import format_datetime, getaddresses, make_msgid, parseaddr
from xml.etree import ElementTree as ET
from xml.sax.saxutils import escape
from aiosmtpd.smtp import SMTP, AuthResult

STATE = os.environ.get("FATTURAPA_MAIL_DIR", "/tmp/fatturapa-mail")
CA = os.path.join(STATE, "ca")
PROVIDER = "pec.localhost"
SDI = re.compile(r"^sdi\d{2}@pec\.fatturapa\.it$", re.I)
SDI_NS = "http://www.fatturapa.gov.it/sdi/messaggi/v1.0"
FPA_NS = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2"
FILE_NAME = re.compile(r"^[A-Z]{2}[A-Za-z0-9]{2,28}_[A-Za-z0-9]{1,5}\.xml(\.p7m)?$", re.I)


def accounts():
    result = {}
    with open(os.path.join(STATE, "dovecot", "passwd")) as f:
        for line in f:
            name, password, uid, gid, _, home = line.rstrip("\n").split(":")[:6]
            result[name.lower()] = (password.removeprefix("{PLAIN}"), int(uid), int(gid), home)
    return result


def store(address, data):
    account = accounts().get(address.lower())
    if account is None:
        return False
    box = os.path.join(account[3], "Maildir")
    name = f"{time.time_ns()}.{uuid.uuid4().hex}.{PROVIDER}"
    with open(os.path.join(box, "tmp", name), "wb") as f:
        f.write(data.replace(b"\r\n", b"\n"))
    os.chown(os.path.join(box, "tmp", name), account[1], account[2])
    os.rename(os.path.join(box, "tmp", name), os.path.join(box, "new", name))
    subject = re.search(rb"^Subject: (.*)$", data, re.M)
    print(f"stored for {address}: {subject.group(1).decode(errors='replace').strip() if subject else ''}", flush=True)
    return True


def b64(data):
    return base64.encodebytes(data)


def part(content_type, name, data, attachment=True):
    head = f"Content-Type: {content_type}" + (f'; name="{name}"' if name else "")
    if content_type.startswith("message/"):
        head += "\nContent-Disposition: attachment" + (f'; filename="{name}"' if name else "")
        return head, data.replace(b"\r\n", b"\n")
    if attachment:
        head += f'\nContent-Disposition: attachment; filename="{name}"'
    return head + "\nContent-Transfer-Encoding: base64", b64(data)


def message(headers, parts):
    boundary = "----=_Part_pec_" + uuid.uuid4().hex
    lines = [f"{k}: {v}" for k, v in headers] + ["MIME-Version: 1.0", f'Content-Type: multipart/mixed; boundary="{boundary}"', "", "This is a multi-part message in MIME format."]
    data = ("\n".join(lines) + "\n").encode()
    for head, body in parts:
        data += f"--{boundary}\n{head}\n\n".encode() + body + (b"" if body.endswith(b"\n") else b"\n")
    return data + f"--{boundary}--\n".encode()


def now():
    return datetime.now().astimezone()


def daticert(tipo, sender, recipients, subject, msgid, ident, delivered=None, error="nessuno", extended=None):
    t = now()
    zone = t.strftime("%z")
    lines = [f'<?xml version="1.0" encoding="UTF-8"?>', f'<postacert tipo="{tipo}" errore="{error}">', "  <intestazione>",
             f"    <mittente>{escape(sender)}</mittente>"]
    lines += [f'    <destinatari tipo="certificato">{escape(r)}</destinatari>' for r in recipients]
    lines += [f"    <risposte>{escape(sender)}</risposte>", f"    <oggetto>{escape(subject)}</oggetto>", "  </intestazione>", "  <dati>",
              f"    <gestore-emittente>PEC stand-in {PROVIDER}</gestore-emittente>",
              f'    <data zona="{zone}">', f"      <giorno>{t:%d/%m/%Y}</giorno>", f"      <ora>{t:%H:%M:%S}</ora>", "    </data>",
              f"    <identificativo>{escape(ident)}</identificativo>", f"    <msgid>{escape(msgid)}</msgid>"]
    if tipo == "avvenuta-consegna":
        lines += ['    <ricevuta tipo="completa" />', f"    <consegna>{escape(delivered)}</consegna>"]
    if extended:
        lines.append(f"    <errore-esteso>{escape(extended)}</errore-esteso>")
    lines += ["  </dati>", "</postacert>", ""]
    return "\n".join(lines).encode()


def receipt(kind, tipo, to, subject_raw, subject, msgid, body, xml, original=None):
    ident = make_msgid("opec", PROVIDER)
    headers = [("Date", format_datetime(now())), ("From", f'"Posta Certificata" <posta-certificata@{PROVIDER}>'), ("To", to),
               ("Subject", f"{kind}: {subject_raw}"), ("Message-ID", ident), ("X-Ricevuta", tipo), ("X-Riferimento-Message-ID", msgid)]
    parts = [part("text/plain; charset=utf-8", None, body.encode(), False)]
    if original is not None:
        parts.append(part("message/rfc822", "postacert.eml", original))
    parts.append(part("application/xml", "daticert.xml", xml))
    store(to, message(headers, parts))


def transport(sender_for, to_header, recipients, subject_raw, subject, msgid, inner, domain=PROVIDER, with_daticert=True):
    """A PEC transport envelope (posta-certificata) with the message as postacert.eml."""
    ident = make_msgid("opec", PROVIDER)
    headers = [("Date", format_datetime(now())), ("From", f'"Per conto di: {sender_for}" <posta-certificata@{domain}>'),
               ("Reply-To", sender_for), ("To", to_header), ("Subject", f"POSTA CERTIFICATA: {subject_raw}"), ("Message-ID", ident),
               ("X-Trasporto", "posta-certificata"), ("X-Riferimento-Message-ID", msgid)]
    t = now()
    text = (f"Messaggio di posta certificata\n\nIl giorno {t:%d/%m/%Y} alle ore {t:%H:%M:%S} ({t:%z}) il messaggio\n\"{subject}\" è stato "
            f"inviato da \"{sender_for}\"\nindirizzato a:\n" + "\n".join(recipients) + f"\nIl messaggio originale è incluso in allegato.\n"
            f"Identificativo messaggio: {ident}\n")
    parts = [part("text/plain; charset=utf-8", None, text.encode(), False), part("message/rfc822", "postacert.eml", inner)]
    if with_daticert:
        parts.append(part("application/xml", "daticert.xml", daticert("posta-certificata", sender_for, recipients, subject, msgid, ident)))
    return message(headers, parts)


# --- SdI -----------------------------------------------------------------------------------------

def load_state():
    path = os.path.join(STATE, "sdi-state.json")
    if os.path.exists(path):
        with open(path) as f:
            return json.load(f)
    return {"next_id": 1000001, "files": {}}


def save_state(state):
    path = os.path.join(STATE, "sdi-state.json")
    with open(path + ".tmp", "w") as f:
        json.dump(state, f, indent=1)
    os.replace(path + ".tmp", path)


def find(element, path):
    for name in path.split("/"):
        element = next((c for c in element if c.tag.rsplit("}", 1)[-1] == name), None) if element is not None else None
    return element


def text(element, path):
    found = find(element, path)
    return (found.text or "").strip() if found is not None else ""


def unwrap(data):
    candidates = [data]
    try:
        candidates.append(base64.b64decode(data, validate=False))
    except ValueError:
        pass
    for blob in candidates:
        run = subprocess.run(["openssl", "cms", "-verify", "-noverify", "-binary", "-inform", "DER"], input=blob, capture_output=True)
        if run.returncode == 0:
            return run.stdout
    return None


def check(name, data, state):
    """Returns (errors, invoice root) for one received file, in the SdI's error codes."""
    if not FILE_NAME.match(name):
        return [("00001", "Nome file non valido", "Il nome del file deve essere IT<identificativo>_<progressivo>.xml o .xml.p7m")], None
    if name.lower() in state["files"]:
        return [("00002", "File vietato: nome file duplicato", "Inviare il file con un progressivo diverso")], None
    if name.lower().endswith(".p7m"):
        data = unwrap(data)
        if data is None:
            return [("00102", "File non integro (firma non valida)", "Verificare la firma del file")], None
    try:
        root = ET.fromstring(data)
    except ET.ParseError as error:
        return [("00200", f"File non conforme al formato: {error}", "Verificare che il file sia un XML ben formato")], None
    if root.tag != f"{{{FPA_NS}}}FatturaElettronica":
        return [("00200", "File non conforme al formato: radice FatturaElettronica del namespace v1.2 assente", "Verificare il file")], None
    errors = []
    versione = root.get("versione", "")
    if versione not in ("FPA12", "FPR12"):
        errors.append(("00200", f"File non conforme al formato: versione '{versione}' non valida", "Usare FPA12 o FPR12"))
    for path in ("DatiTrasmissione/IdTrasmittente/IdPaese", "DatiTrasmissione/IdTrasmittente/IdCodice", "DatiTrasmissione/ProgressivoInvio",
                 "DatiTrasmissione/FormatoTrasmissione", "DatiTrasmissione/CodiceDestinatario", "CedentePrestatore/DatiAnagrafici",
                 "CessionarioCommittente/DatiAnagrafici"):
        if find(root, "FatturaElettronicaHeader/" + path) is None:
            errors.append(("00200", f"File non conforme al formato: elemento FatturaElettronicaHeader/{path} mancante", "Verificare il file"))
    for body in [c for c in root if c.tag.rsplit("}", 1)[-1] == "FatturaElettronicaBody"] or [None]:
        for field in ("TipoDocumento", "Divisa", "Data", "Numero"):
            if not text(body, "DatiGenerali/DatiGeneraliDocumento/" + field):
                errors.append(("00200", f"File non conforme al formato: elemento FatturaElettronicaBody/DatiGenerali/DatiGeneraliDocumento/{field} mancante", "Verificare il file"))
    formato = text(root, "FatturaElettronicaHeader/DatiTrasmissione/FormatoTrasmissione")
    if formato and versione and formato != versione:
        errors.append(("00428", "Formato non coerente con il valore dell'attributo versione", "Indicare in FormatoTrasmissione il valore dell'attributo versione"))
    code = text(root, "FatturaElettronicaHeader/DatiTrasmissione/CodiceDestinatario")
    if code and len(code) != (6 if versione == "FPA12" else 7):
        errors.append(("00311", "1.1.4 <CodiceDestinatario> non valido", "Indicare un codice di 6 caratteri (PA) o di 7 caratteri (privati)"))
    return errors, root


def notification_file(name, tipo, xml):
    base = re.sub(r"\.xml(\.p7m)?$", "", name, flags=re.I)
    if os.environ.get("FATTURAPA_SDI_P7M", "xml") == "cms":
        xml = subprocess.run(["openssl", "cms", "-sign", "-nodetach", "-binary", "-outform", "DER", "-signer", os.path.join(CA, "sdi.crt"),
                              "-inkey", os.path.join(CA, "sdi.key")], input=xml, capture_output=True, check=True).stdout
    return f"{base}_{tipo}_001.xml.p7m", xml


def sdi_xml(root, fields):
    lines = ['<?xml version="1.0" encoding="UTF-8"?>', f'<types:{root} xmlns:types="{SDI_NS}" versione="1.0">']
    for key, value in fields:
        lines.append(f"  <{key}>{value if key in ('Destinatario', 'ListaErrori') else escape(value)}</{key}>")
    return ("\n".join(lines + [f"</types:{root}>", ""])).encode()


def sdi_send(sdi, to, subject, body, attachments):
    """A message from the SdI, carried in a PEC transport envelope into the mailbox of `to`."""
    msgid = make_msgid("sdi", "pec.fatturapa.it")
    headers = [("Date", format_datetime(now())), ("From", sdi), ("To", to), ("Subject", subject), ("Message-ID", msgid)]
    parts = [part("text/plain; charset=utf-8", None, body.encode(), False)]
    parts += [part(ctype, name, data) for name, ctype, data in attachments]
    inner = message(headers, parts)
    store(to, transport(sdi, to, [to], subject, subject, msgid, inner, "pec.fatturapa.it", os.environ.get("FATTURAPA_SDI_DATICERT") == "1"))
    return msgid


def sdi_receive(sdi, sender, original, msgid):
    """The SdI's answer to each FatturaPA file attached to a message it received."""
    state = load_state()
    received = now().isoformat(timespec="milliseconds")
    files = [(p.get_filename(), p.get_payload(decode=True) or b"") for p in original.walk()
             if not p.is_multipart() and p.get_filename() and re.search(r"\.(xml|p7m)$", p.get_filename(), re.I)]
    if not files:
        print(f"SdI {sdi}: no FatturaPA file in {msgid}", flush=True)
    for name, data in files:
        sdi_id = str(state["next_id"])
        state["next_id"] += 1
        digest = hashlib.sha256(data).hexdigest()
        errors, root = check(name, data, state)
        state["files"].setdefault(name.lower(), sdi_id)
        save_state(state)
        head = [("IdentificativoSdI", sdi_id), ("NomeFile", name), ("Hash", digest), ("HashFile", digest), ("DataOraRicezione", received)]
        tail = [("Riferimento", msgid.strip("<>")), ("MessageId", sdi_id), ("PecMessageId", msgid)]
        if errors:
            listed = "".join(f"<Errore><Codice>{c}</Codice><Descrizione>{escape(d)}</Descrizione><Suggerimento>{escape(s)}</Suggerimento></Errore>" for c, d, s in errors)
            xml = sdi_xml("NotificaScarto", head + [("ListaErrori", listed)] + tail + [("Note", "Notifica prodotta dallo stand-in SdI")])
            attached = notification_file(name, "NS", xml)
            sdi_send(sdi, sender, f"Notifica di scarto {sdi_id}", f"Il file {name} (identificativo SdI {sdi_id}) è stato scartato:\n"
                     + "\n".join(f"{c} {d}" for c, d, _ in errors) + "\n", [(attached[0], "application/pkcs7-mime", attached[1])])
            print(f"SdI {sdi}: {name} scartato {[c for c, _, _ in errors]}", flush=True)
            continue
        code = text(root, "FatturaElettronicaHeader/DatiTrasmissione/CodiceDestinatario")
        party = find(root, "FatturaElettronicaHeader/CessionarioCommittente/DatiAnagrafici/Anagrafica")
        description = text(party, "Denominazione") or (text(party, "Nome") + " " + text(party, "Cognome")).strip()
        recipient = text(root, "FatturaElettronicaHeader/DatiTrasmissione/PECDestinatario")
        if recipient.lower() in accounts():
            base = re.sub(r"\.xml(\.p7m)?$", "", name, flags=re.I)
            meta = sdi_xml("FileMetadati", [("IdentificativoSdI", sdi_id), ("NomeFile", name), ("Hash", digest), ("CodiceDestinatario", code),
                                            ("Formato", root.get("versione", "")), ("TentativiInvio", "1"), ("MessageId", sdi_id)])
            sdi_send(sdi, recipient, f"Invio File {sdi_id}", f"Il Sistema di Interscambio le recapita il file {name} (identificativo SdI {sdi_id}).\n",
                     [(name, "application/pkcs7-mime" if name.lower().endswith(".p7m") else "application/xml", data), (f"{base}_MT_001.xml", "application/xml", meta)])
        delivered = now().isoformat(timespec="milliseconds")
        destination = f"<Codice>{escape(code)}</Codice><Descrizione>{escape(description)}</Descrizione>"
        xml = sdi_xml("RicevutaConsegna", head + [("DataOraConsegna", delivered), ("Destinatario", destination)] + tail
                      + [("Note", "Ricevuta prodotta dallo stand-in SdI")])
        attached = notification_file(name, "RC", xml)
        sdi_send(sdi, sender, f"Ricevuta di consegna {sdi_id}", f"Il file {name} (identificativo SdI {sdi_id}) è stato consegnato al destinatario {code}.\n",
                 [(attached[0], "application/pkcs7-mime", attached[1])])
        print(f"SdI {sdi}: {name} consegnato, id {sdi_id}", flush=True)


# --- SMTP ----------------------------------------------------------------------------------------

def authenticate(server, session, envelope, mechanism, auth_data):
    login, password = auth_data.login.decode(), auth_data.password.decode()
    account = accounts().get(login.lower())
    return AuthResult(success=account is not None and account[0] == password, handled=False, auth_data=login.lower())


class Handler:
    async def handle_DATA(self, server, session, envelope):
        account = session.auth_data
        raw = envelope.original_content
        original = email.message_from_bytes(raw, policy=email.policy.compat32)
        msgid = original.get("Message-ID", "").strip()
        if not msgid:
            msgid = make_msgid("pec", PROVIDER)
            raw = f"Message-ID: {msgid}\r\n".encode() + raw
        subject_raw = " ".join(original.get("Subject", "").split())
        subject = str(email.message_from_bytes(raw, policy=email.policy.default).get("Subject", ""))
        sender = parseaddr(original.get("From", ""))[1].lower()
        recipients = [r.lower() for r in envelope.rcpt_tos]
        if sender != account:
            xml = daticert("non-accettazione", sender or account, recipients, subject, msgid, make_msgid("opec", PROVIDER), error="altro",
                           extended=f"Il mittente {sender} non corrisponde all'utente {account}")
            receipt("AVVISO DI NON ACCETTAZIONE", "non-accettazione", account, subject_raw, subject, msgid,
                    f"Il messaggio \"{subject}\" non è stato accettato: il mittente {sender} non corrisponde all'utente {account}.\n", xml)
            return "250 OK (non accettato: ricevuta inviata)"
        t = now()
        ident = make_msgid("opec", PROVIDER)
        receipt("ACCETTAZIONE", "accettazione", account, subject_raw, subject, msgid,
                f"Ricevuta di accettazione\n\nIl giorno {t:%d/%m/%Y} alle ore {t:%H:%M:%S} ({t:%z}) il messaggio\n\"{subject}\" proveniente da \"{account}\"\n"
                f"ed indirizzato a:\n" + "\n".join(f"{r} (\"posta certificata\")" for r in recipients)
                + f"\nè stato accettato dal sistema ed inoltrato.\nIdentificativo messaggio: {ident}\n",
                daticert("accettazione", account, recipients, subject, msgid, ident))
        to_header = " ".join(original.get("To", ", ".join(recipients)).split())
        for recipient in recipients:
            ident = make_msgid("opec", PROVIDER)
            if store(recipient, transport(account, to_header, recipients, subject_raw, subject, msgid, raw)) or SDI.match(recipient):
                t = now()
                receipt("CONSEGNA", "avvenuta-consegna", account, subject_raw, subject, msgid,
                        f"Ricevuta di avvenuta consegna\n\nIl giorno {t:%d/%m/%Y} alle ore {t:%H:%M:%S} ({t:%z}) il messaggio\n\"{subject}\" proveniente da \"{account}\"\n"
                        f"ed indirizzato a \"{recipient}\"\nè stato consegnato nella casella di destinazione.\nIdentificativo messaggio: {ident}\n",
                        daticert("avvenuta-consegna", account, recipients, subject, msgid, ident, delivered=recipient), raw)
            else:
                receipt("AVVISO DI MANCATA CONSEGNA", "errore-consegna", account, subject_raw, subject, msgid,
                        f"Il messaggio \"{subject}\" non è stato consegnato a \"{recipient}\": casella inesistente.\n",
                        daticert("errore-consegna", account, recipients, subject, msgid, ident, error="no-dest",
                                 extended=f"5.1.1 - casella {recipient} inesistente"))
        for recipient in recipients:
            if SDI.match(recipient):
                sdi_receive(recipient, account, original, msgid)
        return "250 OK"


async def main():
    logging.getLogger("mail.log").setLevel(logging.ERROR)
    warnings.simplefilter("ignore")
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(os.path.join(CA, "server.crt"), os.path.join(CA, "server.key"))
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    # Mono's System.Net.Mail (the Pec library's SmtpPecClient) asks for TLS 1.0 on STARTTLS only,
    # so the STARTTLS port also takes TLS 1.0.
    legacy = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    legacy.load_cert_chain(os.path.join(CA, "server.crt"), os.path.join(CA, "server.key"))
    legacy.minimum_version = ssl.TLSVersion.TLSv1
    legacy.set_ciphers("DEFAULT:@SECLEVEL=0")
    loop = asyncio.get_running_loop()
    handler = Handler()
    common = dict(hostname="localhost", auth_required=True, authenticator=authenticate)
    hosts = ["127.0.0.1"]
    try:
        with socket.socket(socket.AF_INET6) as probe:
            probe.bind(("::1", 0))
        hosts.append("::1")
    except OSError:
        pass
    smtps, submission = int(os.environ.get("FATTURAPA_SMTPS_PORT", 465)), int(os.environ.get("FATTURAPA_SUBMISSION_PORT", 587))
    await loop.create_server(lambda: SMTP(handler, auth_require_tls=False, **common), hosts, smtps, ssl=context)
    await loop.create_server(lambda: SMTP(handler, tls_context=legacy, require_starttls=True, **common), hosts, submission)
    print(f"PEC/SdI SMTP stand-in on {smtps} (TLS) and {submission} (STARTTLS)", flush=True)
    await asyncio.Event().wait()


if __name__ == "__main__":
    asyncio.run(main())
