// Stand-in for the DorriDor workbench worker, which can't be had here: plain Node with no
// packages. It prints the handshake line, serves a pairing page on 127.0.0.1, and exits when its
// standard input ends: code 0, or 2 once a pairing was made (no site confirms the revocation).
import { createServer } from 'node:http';
import { randomBytes } from 'node:crypto';

const code = randomBytes(18).toString('base64url');
let paired = false;

const page = (body) => `<!doctype html><meta charset="utf-8"><title>DorriDor Agent</title><body>${body}</body>`;
const server = createServer((request, response) => {
  if (request.url !== '/') {
    response.writeHead(404).end();
  } else if (request.method === 'GET') {
    response.writeHead(200, { 'content-type': 'text/html; charset=utf-8' }).end(page(
      '<h1>DorriDor Agent workbench</h1><form id="pair" method="post" action="/">' +
      '<input id="local-code" name="code" type="hidden"><button>Pair</button></form>'));
  } else if (request.method === 'POST') {
    let form = '';
    request.on('data', (chunk) => { form += chunk; });
    request.on('end', () => {
      if (new URLSearchParams(form).get('code') !== code) {
        response.writeHead(403).end();
        return;
      }
      paired = true;
      response.writeHead(200, { 'content-type': 'text/html; charset=utf-8' }).end(page('<h1>This workbench is paired.</h1>'));
    });
  } else {
    response.writeHead(404).end();
  }
});

server.listen(0, '127.0.0.1', () => {
  console.log(`DORRIDOR_DESKTOP_READY http://127.0.0.1:${server.address().port}/ ${code}`);
});
process.stdin.on('end', () => {
  server.close();
  server.closeAllConnections();
  process.exitCode = paired ? 2 : 0;
});
process.stdin.resume();
