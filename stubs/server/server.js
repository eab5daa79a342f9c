// Stand-in for the vendor server: the AccessKey REST API, the SmartPhone REST API with pairing and
// update downloads, and the socket.io relay between the PairingTool service and the phone.
// Plain HTTP on 127.0.0.1:<port> (node server.js [port [state file]], or PORT; default 8443); point
// the programs at it with dev-mode (Config.Dev.ServerAddress = http://127.0.0.1:<port>). A /v2 path
// prefix is ignored.
// It keeps what it is sent and answers from that. CTAP answers (the cloud key's and the phone's)
// come from whoever drives the operator endpoints: a person with curl, or a test.
// Given a state file, it keeps there the registered apps, their paired phones and the version, loads
// them at start and saves them on each change; without one, all stays in memory.
//
// Apps send "Authorization: Bearer <token>" (the token from init / config.xml).
// AccessKey (token must come from init):
//   POST /accesskey/init                          -> {appId, token, publicKey}, a new app
//   POST /accesskey/message {appId, accessKeyId, message, taskId}
//                                                 -> waits until the operator answers it: {msgResponse, getInfo, offline}
//   POST /accesskey/offline-logs {logs: [...]}     -> {received}
//   POST /accesskey/sync/credentials [{CredentialID, SignCount}]
//                                                 -> [{ID, SignCount}] for the ids the server knows (keeps the higher count)
//   POST /accesskey/sync/security-keys [{ID}]      -> the server's record for each id it knows
// SmartPhone:
//   POST /smartphone/qrcode                       -> {link}; the phone pairs by posting {Id, Model, Name} to the link
//   POST /smartphone/pair/<code> {Id, Model, Name} -> the device, paired with the app that asked for the code
//   GET  /smartphone/devices/last                 -> {Id, Model, Name, PairedTime} of the app's last paired phone, or null
//   GET  /smartphone/devices/<id>                 -> {paired}
//   GET  /smartphone/version                      -> {version}        GET /smartphone/download -> the installer
//   POST /smartphone/pc-name {name}               -> {name}, kept as the app's PC name
//   socket.io (auth {token}): "request" <SocketRequest> is kept for the phone; "delivered" <SocketRequest> once the
//   phone has listed it; "response" {RequestID, GetInfo, Data} when the phone answers.
// Operator (the person or test playing the cloud key and the phone):
//   GET  /operator/pending[?to=<accessKeyId|DeviceID|OBRToken>]  -> [{id, kind: accesskey|phone, to, ...}]
//                                                 (listing hands phone requests to the phone: "delivered")
//   POST /operator/answer/<id>                    accesskey: {msgResponse, getInfo, offline?}; phone: {data, getInfo?}
//   GET  /operator/pairing                        -> open pairing links [{link}]
//   POST /operator/credentials [{ID, SignCount}]
//   POST /operator/security-keys [{ID, CredentialID, Pin, PinStatus, Retries, MaxAttempts, ExpireTime}]
//   GET  /operator/offline-logs                   -> the offline logs received
//   PUT  /operator/version {version}              PUT /operator/installer <bytes>
//   GET  /operator/pc-names                       -> {<token>: name}   GET /operator/logins -> [{access_token, refresh_token, username}]
// Browser sign-in (the GUI's LoginUrl / LoginUrl1 pages; no token needed):
//   GET  /login, /admin/login                     -> a form asking for a username
//   POST the form (username=<name>)               -> 302 to daldabex://login?access_token=..&refresh_token=..&username=<name>,
//                                                    with new tokens the server keeps
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const { Server } = require('socket.io');

const port = Number(process.argv[2] || process.env.PORT || 8443);
const stateFile = process.argv[3];
const apps = {};            // token -> {appId, token, publicKey, privateKey (PEM)}
const devices = {};         // token -> paired phones, oldest first
const codes = {};           // pairing code -> {link, token}
const pending = {};         // id -> {info, answer(body)}
const credentials = {};     // ID -> {ID, SignCount}
const securityKeys = {};    // ID -> security key record
const offlineLogs = [];
const pcNames = {};         // token -> PC name
const logins = {};          // access token -> {access_token, refresh_token, username}
let version = null;
let installer = null;
let nextId = 1;
if (stateFile && fs.existsSync(stateFile)) {
    const state = JSON.parse(fs.readFileSync(stateFile));
    Object.assign(apps, state.apps);
    Object.assign(devices, state.devices);
    version = state.version;
}

function save() {
    if (stateFile) fs.writeFileSync(stateFile, JSON.stringify({ apps, devices, version }));
}

function send(res, status, body, type = 'application/json') {
    res.writeHead(status, { 'Content-Type': type });
    res.end(type === 'application/json' ? JSON.stringify(body) : body);
}

function readBody(req) {
    return new Promise((resolve, reject) => {
        const parts = [];
        req.on('data', part => parts.push(part));
        req.on('end', () => resolve(Buffer.concat(parts)));
        req.on('error', reject);
    });
}

function handle(req, res, body) {
    const url = new URL(req.url, 'http://' + req.headers.host);
    const path = url.pathname.replace(/^\/v\d+/, '');
    const route = req.method + ' ' + path;
    const token = (req.headers.authorization || '').replace(/^Bearer /, '');
    const json = () => (body.length ? JSON.parse(body) : {});
    let m;

    if (route === 'POST /accesskey/init') {
        const keys = crypto.generateKeyPairSync('ec', { namedCurve: 'P-256' });
        const app = {
            appId: crypto.randomUUID(),
            token: crypto.randomBytes(32).toString('hex'),
            publicKey: keys.publicKey.export({ type: 'spki', format: 'der' }).toString('base64')
        };
        apps[app.token] = { ...app, privateKey: keys.privateKey.export({ type: 'pkcs8', format: 'pem' }) };
        save();
        return send(res, 200, app);
    }
    if (path.startsWith('/accesskey/') && !apps[token]) return send(res, 401, { error: 'unknown token' });
    if (route === 'POST /accesskey/message') {
        const { accessKeyId, message, taskId } = json();
        const id = nextId++;
        pending[id] = {
            info: { id, kind: 'accesskey', to: accessKeyId, appId: apps[token].appId, message, taskId },
            answer: a => send(res, 200, { msgResponse: a.msgResponse, getInfo: a.getInfo, offline: a.offline })
        };
        res.on('close', () => delete pending[id]);   // the app gave up waiting
        return;
    }
    if (route === 'POST /accesskey/offline-logs') {
        const logs = json().logs || [];
        offlineLogs.push(...logs.map(log => ({ appId: apps[token].appId, ...log })));
        return send(res, 200, { received: logs.length });
    }
    if (route === 'POST /accesskey/sync/credentials') {
        return send(res, 200, json().filter(r => credentials[r.CredentialID]).map(r => {
            const c = credentials[r.CredentialID];
            c.SignCount = Math.max(c.SignCount, r.SignCount);
            return c;
        }));
    }
    if (route === 'POST /accesskey/sync/security-keys') {
        return send(res, 200, json().filter(r => securityKeys[r.ID]).map(r => securityKeys[r.ID]));
    }

    if (route === 'POST /smartphone/qrcode') {
        const code = crypto.randomBytes(16).toString('hex');
        const link = `http://${req.headers.host}${url.pathname.replace(/qrcode$/, 'pair/' + code)}`;
        codes[code] = { link, token };
        return send(res, 200, { link });
    }
    if (req.method === 'POST' && (m = path.match(/^\/smartphone\/pair\/(\w+)$/))) {
        const code = codes[m[1]];
        if (!code) return send(res, 404, { error: 'unknown pairing code' });
        delete codes[m[1]];
        const { Id, Model, Name } = json();
        const device = { Id, Model, Name, PairedTime: new Date().toISOString() };
        (devices[code.token] = devices[code.token] || []).push(device);
        save();
        return send(res, 200, device);
    }
    const paired = devices[token] || [];
    if (route === 'GET /smartphone/devices/last') return send(res, 200, paired[paired.length - 1] || null);
    if (req.method === 'GET' && (m = path.match(/^\/smartphone\/devices\/([^/]+)$/))) {
        return send(res, 200, { paired: paired.some(d => d.Id === decodeURIComponent(m[1])) });
    }
    if (route === 'GET /smartphone/version') return version ? send(res, 200, { version }) : send(res, 404, { error: 'no version set' });
    if (route === 'GET /smartphone/download') {
        return installer ? send(res, 200, installer, 'application/octet-stream') : send(res, 404, { error: 'no installer set' });
    }

    if (route === 'POST /smartphone/pc-name') {
        pcNames[token] = json().name;
        return send(res, 200, { name: pcNames[token] });
    }
    if (/^\/(admin\/)?login$/.test(path)) {
        if (req.method === 'GET') {
            return send(res, 200, '<form method="post">Username <input name="username"> <button>Sign in</button></form>', 'text/html');
        }
        const username = new URLSearchParams(body.toString()).get('username');
        const login = { access_token: crypto.randomBytes(32).toString('hex'), refresh_token: crypto.randomBytes(32).toString('hex'), username };
        logins[login.access_token] = login;
        res.writeHead(302, { Location: 'daldabex://login?' + new URLSearchParams(login) });
        return res.end();
    }

    if (route === 'GET /operator/pending') {
        const to = url.searchParams.get('to');
        const items = Object.values(pending).filter(p => !to || p.info.to === to);
        items.filter(p => p.deliver).forEach(p => { p.deliver(); delete p.deliver; });
        return send(res, 200, items.map(p => p.info));
    }
    if (req.method === 'POST' && (m = path.match(/^\/operator\/answer\/(\d+)$/))) {
        const item = pending[m[1]];
        if (!item) return send(res, 404, { error: 'no such pending request' });
        delete pending[m[1]];
        item.answer(json());
        return send(res, 200, { answered: item.info.id });
    }
    if (route === 'GET /operator/pairing') return send(res, 200, Object.values(codes).map(c => ({ link: c.link })));
    if (route === 'POST /operator/credentials') {
        json().forEach(r => { credentials[r.ID] = r; });
        return send(res, 200, Object.values(credentials));
    }
    if (route === 'POST /operator/security-keys') {
        json().forEach(r => { securityKeys[r.ID] = r; });
        return send(res, 200, Object.values(securityKeys));
    }
    if (route === 'GET /operator/offline-logs') return send(res, 200, offlineLogs);
    if (route === 'GET /operator/pc-names') return send(res, 200, pcNames);
    if (route === 'GET /operator/logins') return send(res, 200, Object.values(logins));
    if (route === 'PUT /operator/version') {
        version = json().version;
        save();
        return send(res, 200, { version });
    }
    if (route === 'PUT /operator/installer') {
        installer = body;
        return send(res, 200, { size: installer.length });
    }
    send(res, 404, { error: 'no such endpoint' });
}

const server = http.createServer(async (req, res) => {
    try {
        handle(req, res, await readBody(req));
    } catch (e) {
        send(res, 400, { error: e.message });
    }
});

const io = new Server(server);
io.on('connection', socket => {
    const room = 'token:' + (socket.handshake.auth.token || '');
    socket.join(room);
    socket.on('request', request => {
        const id = nextId++;
        pending[id] = {
            info: { id, kind: 'phone', to: request.DeviceID || request.OBRToken, request },
            deliver: () => io.to(room).emit('delivered', request),
            answer: a => io.to(room).emit('response', { RequestID: request.RequestID, GetInfo: a.getInfo || null, Data: a.data })
        };
    });
});

server.listen(port, '127.0.0.1', () => console.log(`vendor-server stand-in on http://127.0.0.1:${port}`));
