#!/usr/bin/env python3
"""Stand-ins for the two services the launcher talks to, on this machine only.

- Identity provider (a sign-in service: a plain stand-in). HTTPS, issuer `<issuer>` from the
  profile: discovery, authorization (PKCE S256; signs in the one account it was started with, or
  answers access_denied when started with --refuse-login), token (authorization_code and
  refresh_token grants), JWKS (RS256), revocation and end_session.
- Regional control plane (the product's own service: a small working replacement, in memory).
  HTTPS at the profile's `endpoint`: /v1/control/auth/exchange, /me, /auth/renew, /auth/logout,
  /devices, /devices/{id}/rotate, DELETE /devices/{id}; and /v1/device/link, which the device
  agent stand-in (stubs/DeviceAgent) asks before it reports itself connected.

Usage: services.py --profile native-login.json --state DIR [--email E] [--refuse-login]
       [--not-enabled] [--client-update-required] [--link-refused REASON]
The TLS CA, server certificate and signing key are made once in DIR (ca.pem is what a client
trusts). The process prints "ready" when both servers listen and stops on SIGTERM.
"""
import argparse, base64, datetime, hashlib, json, os, secrets, signal, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa
from cryptography.x509.oid import NameOID
import ipaddress


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b'=').decode()


def unb64url(text):
    return base64.urlsafe_b64decode(text + '=' * (-len(text) % 4))


def load_or_make_key(path):
    if os.path.exists(path):
        with open(path, 'rb') as handle:
            return serialization.load_pem_private_key(handle.read(), None)
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    with open(path, 'wb') as handle:
        handle.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                       serialization.NoEncryption()))
    return key


def make_tls(state):
    """A local CA (kept in state, so one trust step serves every start) and a localhost certificate."""
    ca_key = load_or_make_key(os.path.join(state, 'ca.key'))
    ca_path, cert_path = os.path.join(state, 'ca.pem'), os.path.join(state, 'server.pem')
    now = datetime.datetime.now(datetime.timezone.utc)
    if not os.path.exists(ca_path):
        name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, 'Tallatix stand-in CA')])
        ca = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(ca_key.public_key())
              .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
              .not_valid_after(now + datetime.timedelta(days=3650))
              .add_extension(x509.BasicConstraints(ca=True, path_length=None), critical=True)
              .sign(ca_key, hashes.SHA256()))
        with open(ca_path, 'wb') as handle:
            handle.write(ca.public_bytes(serialization.Encoding.PEM))
    with open(ca_path, 'rb') as handle:
        ca = x509.load_pem_x509_certificate(handle.read())
    server_key = load_or_make_key(os.path.join(state, 'server.key'))
    server = (x509.CertificateBuilder()
              .subject_name(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, 'localhost')]))
              .issuer_name(ca.subject).public_key(server_key.public_key())
              .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
              .not_valid_after(now + datetime.timedelta(days=30))
              .add_extension(x509.SubjectAlternativeName([x509.DNSName('localhost'),
                                                          x509.IPAddress(ipaddress.ip_address('127.0.0.1'))]),
                             critical=False)
              .sign(ca_key, hashes.SHA256()))
    with open(cert_path, 'wb') as handle:
        handle.write(server.public_bytes(serialization.Encoding.PEM))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert_path, os.path.join(state, 'server.key'))
    return context


class Services:
    def __init__(self, profile, options):
        self.profile, self.options = profile, options
        self.issuer = profile['issuer']
        self.lock = threading.Lock()
        self.key = load_or_make_key(os.path.join(options.state, 'signing.key'))
        numbers = self.key.public_key().public_numbers()
        self.jwk = {'kty': 'RSA', 'use': 'sig', 'alg': 'RS256',
                    'n': b64url(numbers.n.to_bytes(256, 'big')), 'e': b64url(numbers.e.to_bytes(3, 'big'))}
        self.jwk['kid'] = b64url(hashlib.sha256(self.jwk['n'].encode()).digest()[:12])
        self.subject = 'sub-' + hashlib.sha256(options.email.encode()).hexdigest()[:16]
        self.codes, self.access, self.refresh = {}, {}, {}
        self.grants, self.families, self.devices = {}, {}, {}

    # Identity provider
    def sign(self, claims):
        header = {'alg': 'RS256', 'typ': 'JWT', 'kid': self.jwk['kid']}
        body = b64url(json.dumps(header).encode()) + '.' + b64url(json.dumps(claims).encode())
        return body + '.' + b64url(self.key.sign(body.encode(), padding.PKCS1v15(), hashes.SHA256()))

    def verify(self, token):
        head, body, signature = token.split('.')
        self.key.public_key().verify(unb64url(signature), (head + '.' + body).encode(), padding.PKCS1v15(),
                                     hashes.SHA256())
        return json.loads(unb64url(body))

    def tokens(self, sub, sid, auth_time, nonce):
        now = int(time.time())
        access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
        claims = {'iss': self.issuer, 'aud': self.profile['client_id'], 'sub': sub, 'sid': sid,
                  'auth_time': auth_time, 'iat': now, 'exp': now + 3600, 'email': self.options.email,
                  'email_verified': True,
                  'at_hash': b64url(hashlib.sha256(access.encode()).digest()[:16])}
        if nonce is not None:
            claims['nonce'] = nonce
        self.access[access] = {'sub': sub, 'exp': now + 3600}
        self.refresh[refresh] = {'sub': sub, 'sid': sid, 'auth_time': auth_time}
        return 200, {'token_type': 'Bearer', 'access_token': access, 'id_token': self.sign(claims),
                     'refresh_token': refresh, 'expires_in': 3600, 'scope': 'openid email profile offline_access'}

    def authorize(self, query):
        redirect = query.get('redirect_uri')
        if (query.get('client_id') != self.profile['client_id'] or redirect != self.profile['redirect_uri']
                or query.get('response_type') != 'code' or query.get('code_challenge_method') != 'S256'
                or not query.get('state') or not query.get('nonce') or not query.get('code_challenge')
                or query.get('resource') != self.profile['resource']):
            return 400, {'error': 'invalid_request'}
        answer = {'state': query['state'], 'iss': self.issuer}
        if self.options.refuse_login:
            answer['error'] = 'access_denied'
        else:
            code = secrets.token_urlsafe(24)
            self.codes[code] = {'challenge': query['code_challenge'], 'nonce': query['nonce'],
                                'redirect': redirect, 'auth_time': int(time.time())}
            answer['code'] = code
        return 302, redirect + '?' + urlencode(answer)

    def token(self, form):
        if form.get('client_id') != self.profile['client_id']:
            return 400, {'error': 'invalid_client'}
        if form.get('grant_type') == 'authorization_code':
            grant = self.codes.pop(form.get('code', ''), None)
            verifier = form.get('code_verifier', '')
            if (grant is None or form.get('redirect_uri') != grant['redirect']
                    or b64url(hashlib.sha256(verifier.encode()).digest()) != grant['challenge']):
                return 400, {'error': 'invalid_grant'}
            return self.tokens(self.subject, secrets.token_urlsafe(12), grant['auth_time'], grant['nonce'])
        if form.get('grant_type') == 'refresh_token':
            old = self.refresh.pop(form.get('refresh_token', ''), None)
            if old is None:
                return 400, {'error': 'invalid_grant'}
            return self.tokens(old['sub'], old['sid'], old['auth_time'], None)
        return 400, {'error': 'unsupported_grant_type'}

    def identity(self, method, path, query, form):
        base = urlsplit(self.issuer).path
        if method == 'GET' and path == base + '/.well-known/openid-configuration':
            return 200, {'issuer': self.issuer, 'authorization_endpoint': self.issuer + '/auth',
                         'token_endpoint': self.issuer + '/token', 'jwks_uri': self.issuer + '/jwks',
                         'revocation_endpoint': self.issuer + '/token/revocation',
                         'end_session_endpoint': self.issuer + '/session/end'}
        if method == 'GET' and path == base + '/jwks':
            return 200, {'keys': [self.jwk]}
        if method == 'GET' and path == base + '/auth':
            return self.authorize(query)
        if method == 'POST' and path == base + '/token':
            return self.token(form)
        if method == 'POST' and path == base + '/token/revocation':
            self.refresh.pop(form.get('token', ''), None)
            return 200, {}
        if method == 'GET' and path == base + '/session/end':
            return 200, {}
        return 404, {'error': 'not_found'}

    # Regional control plane
    def new_grant(self, family):
        token = secrets.token_urlsafe(32)
        family['token'] = token
        self.grants[token] = family
        return {'token': token, 'expires_at': int(time.time()) + 3600, 'family_id': family['id'],
                'generation': family['generation'], 'family_expires_at': family['expires_at'], 'role': 'user',
                'region': self.profile['region'], 'context': 'app'}

    def user_of(self, bearer):
        family = self.grants.get(bearer)
        if family is None or family['token'] != bearer or family['revoked'] or family['expires_at'] <= time.time():
            return None
        return family

    def oidc_subject(self, access, id_token):
        granted = self.access.get(access)
        if granted is None or granted['exp'] <= time.time() or not id_token:
            return None
        try:
            claims = self.verify(id_token)
        except Exception:
            return None
        return granted['sub'] if claims.get('sub') == granted['sub'] else None

    def device_token(self, device):
        token = secrets.token_urlsafe(32)
        device['token'] = token
        return {'device_id': device['id'],
                'token': {'token': token, 'role': 'device', 'expires_at': int(time.time()) + 30 * 86400}}

    def control(self, method, path, bearer, body):
        if method == 'POST' and path == '/v1/device/link':
            device = self.devices.get(body.get('device_id'))
            if device is None or device['token'] != bearer:
                return 401, {'code': 'invalid_device_token'}
            if self.options.client_update_required:
                return 426, {'code': 'client_update_required'}
            if self.options.link_refused:
                return 403, {'code': 'link_refused', 'close_code': 1008, 'reason': self.options.link_refused}
            return 200, {'status': 'linked'}
        if method == 'POST' and path == '/v1/control/auth/exchange':
            sub = self.oidc_subject(bearer, body.get('id_token'))
            if sub is None or body.get('context') != 'app':
                return 401, {'code': 'invalid_token'}
            if self.options.not_enabled:
                return 403, {'code': 'release_not_available'}
            family = {'id': secrets.token_hex(8), 'sub': sub, 'generation': 1, 'revoked': False,
                      'expires_at': int(time.time()) + 30 * 86400}
            self.families[family['id']] = family
            return 200, self.new_grant(family)
        family = self.user_of(bearer)
        if family is None:
            return 401, {'code': 'invalid_token'}
        user = {'id': 'user-' + family['sub'][4:], 'tenant_id': 'tenant-stand-in', 'role': 'user',
                'email': self.options.email}
        if method == 'GET' and path == '/v1/control/me':
            return 200, user
        if method == 'POST' and path == '/v1/control/auth/renew':
            if (self.oidc_subject(body.get('oidc_access_token'), body.get('id_token')) != family['sub']
                    or body.get('generation') != family['generation']):
                return 409, {'code': 'generation_mismatch'}
            del self.grants[bearer]
            family['generation'] += 1
            return 200, self.new_grant(family)
        if method == 'POST' and path == '/v1/control/auth/logout':
            family['revoked'] = True
            return 200, {}
        if method == 'POST' and path == '/v1/control/devices':
            device = {'id': 'device-' + secrets.token_hex(8), 'user': user['id'], 'label': body.get('label')}
            self.devices[device['id']] = device
            return 201, self.device_token(device)
        parts = path.split('/')
        device = self.devices.get(parts[4]) if len(parts) >= 5 and parts[3] == 'devices' else None
        if device is None or device['user'] != user['id']:
            return 404, {'code': 'device_not_found'}
        if method == 'POST' and len(parts) == 6 and parts[5] == 'rotate':
            if body.get('device_token') != device['token']:
                return 409, {'code': 'device_token_mismatch'}
            return 200, self.device_token(device)
        if method == 'DELETE' and len(parts) == 5:
            del self.devices[device['id']]
            return 204, None
        return 404, {'code': 'not_found'}


def handler_for(services, kind):
    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *args):
            pass

        def answer(self, status, value):
            if status == 302:
                self.send_response(302)
                self.send_header('Location', value)
                self.send_header('Content-Length', '0')
                self.end_headers()
                return
            data = b'' if value is None else json.dumps(value).encode()
            self.send_response(status)
            if value is not None:
                self.send_header('Content-Type', 'application/json')
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def handle_any(self):
            target = urlsplit(self.path)
            length = int(self.headers.get('Content-Length') or 0)
            raw = self.rfile.read(length).decode() if length else ''
            with services.lock:
                if kind == 'identity':
                    query = {k: v[0] for k, v in parse_qs(target.query).items()}
                    form = {k: v[0] for k, v in parse_qs(raw).items()}
                    status, value = services.identity(self.command, target.path, query, form)
                else:
                    authorization = self.headers.get('Authorization') or ''
                    bearer = authorization[7:] if authorization.startswith('Bearer ') else ''
                    try:
                        body = json.loads(raw) if raw else {}
                    except ValueError:
                        status, value = 400, {'code': 'invalid_json'}
                    else:
                        status, value = services.control(self.command, target.path, bearer, body)
            self.answer(status, value)

        do_GET = do_POST = do_DELETE = handle_any
    return Handler


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--profile', required=True)
    parser.add_argument('--state', required=True)
    parser.add_argument('--email', default='person@example.test')
    parser.add_argument('--refuse-login', action='store_true')
    parser.add_argument('--not-enabled', action='store_true')
    parser.add_argument('--client-update-required', action='store_true')
    parser.add_argument('--link-refused')
    options = parser.parse_args()
    with open(options.profile, encoding='utf-8') as handle:
        profile = json.load(handle)
    os.makedirs(options.state, exist_ok=True)
    context = make_tls(options.state)
    services = Services(profile, options)
    servers = []
    for kind, url in (('identity', profile['issuer']), ('control', profile['endpoint'])):
        server = ThreadingHTTPServer(('127.0.0.1', urlsplit(url).port), handler_for(services, kind))
        server.socket = context.wrap_socket(server.socket, server_side=True)
        server.daemon_threads = True
        threading.Thread(target=server.serve_forever, daemon=True).start()
        servers.append(server)
    signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
    print('ready', flush=True)
    try:
        sys.stdin.read() if not sys.stdin.isatty() else signal.pause()
    finally:
        for server in servers:
            server.shutdown()


if __name__ == '__main__':
    main()
