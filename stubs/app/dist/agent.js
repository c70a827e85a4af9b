// Stand-in for the bundled Node agent, which is another program (remote access, updates, panel).
// It serves only what the tray reads: /api/ping from ping.json in its home, and a one-line panel.
const fs = require('fs'), http = require('http'), os = require('os'), path = require('path');
const home = process.env.DESKTOP_STEWARD_HOME || path.join(os.homedir(), '.desktop-steward');
const tokenFile = path.join(home, 'panel.token');
fs.mkdirSync(home, { recursive: true });
let token;
try { token = fs.readFileSync(tokenFile, 'utf8').trim(); } catch (e) { }
if (!token) fs.writeFileSync(tokenFile, token = require('crypto').randomBytes(16).toString('hex'));

const server = http.createServer((req, res) => {
  const route = req.url.split('?')[0];
  console.log(req.method + ' ' + route);
  if (route === '/api/ping') {
    let body = '{"remote":"off"}';
    try { body = fs.readFileSync(path.join(home, 'ping.json'), 'utf8'); } catch (e) { }
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(body);
  } else {
    res.writeHead(200, { 'Content-Type': 'text/plain' });
    res.end('Desktop Steward panel (agent stand-in)\n');
  }
});
server.on('error', e => {
  if (e.code !== 'EADDRINUSE') throw e;
  console.error('port ' + process.env.DESKTOP_STEWARD_PORT + ' is taken');
  process.exit(3);
});
server.listen(Number(process.env.DESKTOP_STEWARD_PORT) || 0, '127.0.0.1', () => {
  const port = server.address().port;
  fs.writeFileSync(path.join(home, 'dashboard.url'), `http://127.0.0.1:${port}/?token=${token}`);
  console.log(`agent stand-in on port ${port}, args ${process.argv.slice(2).join(' ')}, ` +
    `app ${process.env.DESKTOP_STEWARD_APP}, parent ${process.env.DESKTOP_STEWARD_PARENT_PID}`);
});

const parent = Number(process.env.DESKTOP_STEWARD_PARENT_PID);
if (parent) setInterval(() => { try { process.kill(parent, 0); } catch (e) { process.exit(0); } }, 1000);
