// 美宝的安全网络组件。OpenSslApiClient 这样启动它：node network-agent.js MODE URL [DEST]
//   post      stdin = JSON request body
//   get       no stdin
//   authget   stdin = the account token (sent as "Authorization: Bearer …")
//   authpost  stdin = {"token": "…", "payload": {…}}; the payload is the request body
//   download  GET URL into the file DEST
// Every mode but download prints {"success": <HTTP 2xx>, "status": <HTTP status>, "body": "<response text>"}
// on stdout. When the request cannot be made (bad arguments, no connection, timeout, a download that
// brings no file) it exits non-zero with the reason on stderr. Node's own modules only.
'use strict';
const http = require('http');
const https = require('https');
const fs = require('fs');

const [mode, url, dest] = process.argv.slice(2);
const API_TIMEOUT_MS = 25000; // OpenSslApiClient gives up after 30 s; this reports first, with a reason

// The whole of stdin or of a response body, as UTF-8 text.
function readText(stream) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    stream.on('data', chunk => chunks.push(chunk));
    stream.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    stream.on('error', reject);
  });
}

// GET requests follow up to five redirects (download hosts often redirect); the token is not carried
// to another origin.
function send(method, target, headers, body, redirects = 0) {
  return new Promise((resolve, reject) => {
    let address;
    try { address = new URL(target); } catch { return reject(new Error('网络地址无效：' + target)); }
    const transport = address.protocol === 'https:' ? https : address.protocol === 'http:' ? http : null;
    if (!transport) return reject(new Error('不支持的网络地址：' + target));
    const request = transport.request(address, { method, headers }, response => {
      const location = response.headers.location;
      if (method === 'GET' && location && response.statusCode >= 300 && response.statusCode < 400 && redirects < 5) {
        response.resume();
        const next = new URL(location, address);
        const nextHeaders = { ...headers };
        if (next.origin !== address.origin) delete nextHeaders.authorization;
        return resolve(send(method, next.href, nextHeaders, body, redirects + 1));
      }
      resolve(response);
    });
    request.on('error', reject);
    if (mode !== 'download') request.setTimeout(API_TIMEOUT_MS, () => request.destroy(new Error('请求超时')));
    request.end(body);
  });
}

async function download(response) {
  if (response.statusCode < 200 || response.statusCode >= 300) {
    response.resume();
    throw new Error('HTTP ' + response.statusCode);
  }
  await new Promise((resolve, reject) => {
    const file = fs.createWriteStream(dest);
    response.on('error', reject);
    file.on('error', reject);
    file.on('finish', resolve);
    response.pipe(file);
  });
}

async function main() {
  if (!['post', 'get', 'authget', 'authpost', 'download'].includes(mode) || !url || (mode === 'download' && !dest)) {
    throw new Error('用法：network-agent.js post|get|authget|authpost|download URL [DEST]');
  }
  const input = await readText(process.stdin);
  const headers = { accept: 'application/json, */*', 'user-agent': 'Norvetra' };
  let method = 'GET';
  let body;
  if (mode === 'post' || mode === 'authpost') {
    method = 'POST';
    let payload = input;
    if (mode === 'authpost') {
      const sealed = JSON.parse(input);
      headers.authorization = 'Bearer ' + sealed.token;
      payload = JSON.stringify(sealed.payload ?? {});
    }
    body = Buffer.from(payload, 'utf8');
    headers['content-type'] = 'application/json; charset=utf-8';
    headers['content-length'] = body.length;
  } else if (mode === 'authget') {
    headers.authorization = 'Bearer ' + input.trim();
  }
  const response = await send(method, url, headers, body);
  if (mode === 'download') return download(response);
  const text = await readText(response);
  const status = response.statusCode;
  process.stdout.write(JSON.stringify({ success: status >= 200 && status < 300, status, body: text }));
}

main().catch(error => {
  if (mode === 'download' && dest) fs.rmSync(dest, { force: true });
  process.stderr.write((mode === 'download' ? '下载失败：' : '网络请求失败：') + (error && error.message ? error.message : String(error)));
  process.exitCode = 1;
});
