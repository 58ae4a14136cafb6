// STAND-IN, not the vendor's service: a small local replacement for the cloud API that 美宝 reaches
// through OpenSslApiClient (point the app at it with NORVETRA_API_ENDPOINT=http://127.0.0.1:PORT).
// It keeps what the app stores for real (store lists, tombstones, sealed login states) and answers
// the account calls with a plain stand-in sign-in: accounts, SMS codes printed on this output
// instead of sent, tokens, devices and a login limit. GET /updates/* serves files from a folder.
//
//   node stubs/cloud-server.js [--port N] [--updates DIR]
//     --port     port on 127.0.0.1 (default 8787; 0 picks a free one)
//     --updates  folder served under /updates/ (version.json and the packages it names)
// The first line printed is "listening http://127.0.0.1:PORT".
// The service period stays in force: accounts registered here stay unopened (login answers 账号尚未开通).
// Only the tests open their own accounts, through one line on stdin (tests/Norvetra.Tests/CloudStandIn.cs):
//     activate PHONE [DAYS] [LIMIT]   open a registered account for DAYS days (365), LIMIT computers (2)
// No other way opens an account.
// Node's own modules only.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');

const args = process.argv.slice(2);
const option = (name, fallback) => (args.includes(name) ? args[args.indexOf(name) + 1] : fallback);
const port = Number(option('--port', 8787));
const updatesDir = option('--updates', '');

const CODE_TTL_MS = 5 * 60 * 1000;
const CODE_RESEND_MS = 60 * 1000;
// accounts[phone] = {salt, hash, active, expiresAt, loginLimit}; codes[phone] = {code, purpose, sentAt}
// tokens[token] = {phone}; devices[phone] = [{id, deviceId, deviceName, token, createdAt, lastSeenAt}]
// revoked[token] = why it ended; stores[phone] = {items: {key: {store, tick}}, tombstones: {key: time}}
// logins[phone] = {key: {key, platform, id, name, updatedAt, data}}
const state = { accounts: {}, codes: {}, tokens: {}, devices: {}, revoked: {}, stores: {}, logins: {} };

const iso = ms => new Date(ms).toISOString().replace(/\.\d{3}Z$/, 'Z'); // UTC "yyyy-MM-ddTHH:mm:ssZ", as the app writes
const now = () => iso(Date.now());
const time = text => { const value = Date.parse(text); return Number.isNaN(value) ? 0 : value; };
const hashPassword = (password, salt) => crypto.scryptSync(password, salt, 32).toString('hex');

class Refusal extends Error {
  constructor(status, message, extra) { super(message); this.status = status; this.extra = extra; }
}
const refuse = (status, message, extra) => { throw new Refusal(status, message, extra); };

function takeCode(phone, code, purpose) {
  const sent = state.codes[phone];
  if (!sent || sent.purpose !== purpose || sent.code !== String(code) || Date.now() - sent.sentAt > CODE_TTL_MS) {
    refuse(400, '验证码错误或已过期');
  }
  delete state.codes[phone];
}

function checkPassword(password) {
  if (typeof password !== 'string' || password.length < 8 || password.length > 72) refuse(400, '密码长度需要 8 到 72 位');
}

function endSession(phone, device, reason) {
  state.revoked[device.token] = reason;
  delete state.tokens[device.token];
  state.devices[phone] = state.devices[phone].filter(item => item !== device);
}

function checkOpen(account) {
  if (!account.active) refuse(403, '账号尚未开通，请等待管理员开通');
  if (time(account.expiresAt) <= Date.now()) refuse(403, '账号已到期，请联系管理员续期', { shouldLogout: true });
}

// A refused token says why: signed out, kicked, replaced, password reset or account expired.
function authorize(request) {
  const token = (request.headers.authorization || '').replace(/^Bearer\s+/i, '');
  const session = state.tokens[token];
  if (!session) refuse(401, state.revoked[token] || '登录已失效，请重新登录', { valid: false, shouldLogout: true });
  checkOpen(state.accounts[session.phone]);
  const device = state.devices[session.phone].find(item => item.token === token);
  device.lastSeenAt = now();
  return { phone: session.phone, device };
}

const routes = {
  'POST /api/auth/send-code': ({ body }) => {
    const { phone, purpose } = body;
    if (!/^\d{11}$/.test(phone || '')) refuse(400, '请输入正确的 11 位手机号');
    if (purpose === 'register' && state.accounts[phone]) refuse(409, '该手机号已注册，请直接登录');
    if (purpose === 'reset' && !state.accounts[phone]) refuse(404, '该手机号还没有注册');
    if (purpose !== 'register' && purpose !== 'reset') refuse(400, '未知的验证码用途');
    if (state.codes[phone] && Date.now() - state.codes[phone].sentAt < CODE_RESEND_MS) refuse(429, '验证码发送太频繁，请稍后再试');
    const code = String(crypto.randomInt(0, 1000000)).padStart(6, '0');
    state.codes[phone] = { code, purpose, sentAt: Date.now() };
    console.log(`SMS ${phone} ${purpose} code ${code}`);
    return {};
  },
  'POST /api/auth/register': ({ body }) => {
    const { phone, code, password } = body;
    if (state.accounts[phone]) refuse(409, '该手机号已注册，请直接登录');
    takeCode(phone, code, 'register');
    checkPassword(password);
    const salt = crypto.randomBytes(16).toString('hex');
    state.accounts[phone] = { salt, hash: hashPassword(password, salt), active: false, expiresAt: null, loginLimit: 0 };
    state.devices[phone] = [];
    console.log(`registered ${phone} (not opened)`);
    return {};
  },
  'POST /api/auth/reset-password': ({ body }) => {
    const { phone, code, newPassword } = body;
    const account = state.accounts[phone] || refuse(404, '该手机号还没有注册');
    takeCode(phone, code, 'reset');
    checkPassword(newPassword);
    account.salt = crypto.randomBytes(16).toString('hex');
    account.hash = hashPassword(newPassword, account.salt);
    for (const device of [...state.devices[phone]]) endSession(phone, device, '密码已重置，请用新密码重新登录');
    return {};
  },
  // The same computer logging in again replaces its own session; a new computer past the limit
  // pushes out the one seen longest ago.
  'POST /api/auth/login': ({ body }) => {
    const { phone, password, deviceId, deviceName } = body;
    const account = state.accounts[phone];
    if (!account || typeof password !== 'string' || hashPassword(password, account.salt) !== account.hash) refuse(401, '手机号或密码错误');
    checkOpen(account);
    const same = state.devices[phone].find(item => item.deviceId === deviceId);
    if (same) endSession(phone, same, '本机已重新登录');
    while (state.devices[phone].length > 0 && state.devices[phone].length >= account.loginLimit) {
      const oldest = [...state.devices[phone]].sort((a, b) => time(a.lastSeenAt) - time(b.lastSeenAt))[0];
      endSession(phone, oldest, `账号已在其它设备登录（最多 ${account.loginLimit} 台同时登录）`);
    }
    const token = crypto.randomBytes(32).toString('hex');
    const device = { id: crypto.randomBytes(8).toString('hex'), deviceId, deviceName: deviceName || '未命名设备', token, createdAt: now(), lastSeenAt: now() };
    state.devices[phone].push(device);
    state.tokens[token] = { phone };
    return { token };
  },
  'GET /api/auth/session': ({ request }) => { authorize(request); return { valid: true }; },
  'POST /api/auth/logout': ({ request }) => {
    const { phone, device } = authorize(request);
    endSession(phone, device, '已退出登录');
    return {};
  },
  'GET /api/account/info': ({ request }) => {
    const account = state.accounts[authorize(request).phone];
    return { expiresAt: account.expiresAt, loginLimit: account.loginLimit };
  },
  'GET /api/account/devices': ({ request }) => {
    const { phone, device } = authorize(request);
    const items = state.devices[phone].map(item => ({
      id: item.id, deviceName: item.deviceName, lastSeenAt: item.lastSeenAt, createdAt: item.createdAt, current: item === device,
    }));
    return { items, loginLimit: state.accounts[phone].loginLimit };
  },
  'POST /api/account/devices/kick': ({ request, body }) => {
    const { phone } = authorize(request);
    const target = state.devices[phone].find(item => item.id === body.deviceId) || refuse(404, '没有找到这台设备，可能已经下线');
    endSession(phone, target, '本机已在设备管理中被下线');
    return {};
  },
  'GET /api/stores': ({ request }) => {
    const cloud = storesOf(authorize(request).phone);
    return { stores: Object.values(cloud.items).map(item => item.store) };
  },
  // A store and a tombstone of the same key meet by time: the later one wins, on either side.
  'POST /api/stores/sync': ({ request, body }) => {
    const cloud = storesOf(authorize(request).phone);
    const ticks = body.ticks || {};
    for (const [key, at] of Object.entries(body.deleted || {})) {
      if (time(at) > time(cloud.tombstones[key])) cloud.tombstones[key] = at;
      if (cloud.items[key] && time(cloud.items[key].tick) <= time(at)) delete cloud.items[key];
    }
    for (const store of body.items || []) {
      if (!store || !store.Platform || !store.Id) refuse(400, '门店缺少平台或 ID');
      const key = `${store.Platform}:${store.Id}`;
      const tick = ticks[key] || now();
      if (cloud.tombstones[key] && time(cloud.tombstones[key]) >= time(tick)) continue;
      if (cloud.items[key] && time(cloud.items[key].tick) > time(tick)) continue;
      cloud.items[key] = { store, tick };
    }
    return {};
  },
  'GET /api/store-sessions': ({ request }) => {
    const saved = loginsOf(authorize(request).phone);
    return { items: Object.values(saved).map(({ data, ...info }) => ({ ...info, size: data.length })) };
  },
  'GET /api/store-sessions/item': ({ request, query }) => {
    const saved = loginsOf(authorize(request).phone)[query.get('key')] || refuse(404, '账号里没有这家门店的登录态');
    return { data: saved.data };
  },
  'POST /api/store-sessions': ({ request, body }) => {
    const saved = loginsOf(authorize(request).phone);
    const { key, platform, id, name, data } = body;
    if (!key || typeof data !== 'string' || data.length === 0) refuse(400, '登录态内容为空');
    saved[key] = { key, platform: platform || '', id: id || '', name: name || '', updatedAt: now(), data };
    return {};
  },
};

function storesOf(phone) { return (state.stores[phone] ??= { items: {}, tombstones: {} }); }
function loginsOf(phone) { return (state.logins[phone] ??= {}); }

function serveUpdate(pathname, response) {
  let name = '';
  try { name = path.basename(decodeURIComponent(pathname)); } catch { /* a malformed escape names no file */ }
  const file = path.join(updatesDir, name);
  if (!updatesDir || !name || !fs.existsSync(file) || !fs.statSync(file).isFile()) {
    response.writeHead(404, { 'content-type': 'text/plain; charset=utf-8' });
    return response.end('not found');
  }
  const type = file.endsWith('.json') ? 'application/json; charset=utf-8' : 'application/octet-stream';
  response.writeHead(200, { 'content-type': type, 'content-length': fs.statSync(file).size });
  fs.createReadStream(file).pipe(response);
}

const server = http.createServer((request, response) => {
  const address = new URL(request.url, 'http://127.0.0.1');
  if (request.method === 'GET' && address.pathname.startsWith('/updates/')) return serveUpdate(address.pathname, response);
  const chunks = [];
  request.on('data', chunk => chunks.push(chunk));
  request.on('end', () => {
    let status = 200;
    let answer;
    try {
      const route = routes[`${request.method} ${address.pathname}`] || refuse(404, '没有这个接口');
      const text = Buffer.concat(chunks).toString('utf8');
      const body = text ? JSON.parse(text) : {};
      if (typeof body !== 'object' || body === null) refuse(400, '请求内容应是 JSON 对象');
      answer = { success: true, ...route({ request, body, query: address.searchParams }) };
    } catch (error) {
      status = error instanceof Refusal ? error.status : error instanceof SyntaxError ? 400 : 500;
      answer = { success: false, error: status === 500 ? '服务器内部错误' : error.message, ...(error.extra || {}) };
      if (status === 500) console.error(error);
    }
    console.log(`${request.method} ${address.pathname} ${status}`);
    response.writeHead(status, { 'content-type': 'application/json; charset=utf-8' });
    response.end(JSON.stringify(answer));
  });
});

readline.createInterface({ input: process.stdin }).on('line', line => {
  const [command, phone, days = '365', limit = '2'] = line.trim().split(/\s+/);
  if (command !== 'activate') return console.log('unknown command');
  const account = state.accounts[phone];
  if (!account) return console.log(`no account ${phone}`);
  const dayCount = Number(days) > 0 ? Number(days) : 365;
  const expiresAt = iso(Date.now() + dayCount * 86400000);
  Object.assign(account, { active: true, expiresAt, loginLimit: Number(limit) >= 1 ? Math.floor(Number(limit)) : 2 });
  console.log(`activated ${phone} until ${account.expiresAt}, ${account.loginLimit} computers`);
});

server.listen(port, '127.0.0.1', () => console.log(`listening http://127.0.0.1:${server.address().port}`));
