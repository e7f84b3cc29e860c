// Stand-in for Oribit's local server, which is not in this repository: it serves what Oribit.exe
// expects of it, with Node.js built-in modules only.
import http from 'node:http';
import readline from 'node:readline';

// The launcher's own fallback: 43187 when the variable is missing, not a number, or outside 1024-65535.
let port = Number(process.env.ORBIT_PORT);
if (!Number.isInteger(port) || port < 1024 || port > 65535) port = 43187;
const url = `http://127.0.0.1:${port}/`;

http.createServer((request, response) => {
  if (request.url === '/api/health') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    response.end('{"app":"Oribit 1.2"}\n');
  } else if (request.url === '/') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end('<!doctype html><title>Oribit</title><h1>Oribit</h1><p>Oribit is running.</p>\n');
  } else {
    response.writeHead(404);
    response.end();
  }
}).listen(port, '127.0.0.1', () => console.log(`Oribit is running at ${url}`));

// Started by Oribit.exe: stops on a line "quit" or when the launcher closes its input.
if (process.argv.includes('--launcher')) {
  readline.createInterface({ input: process.stdin })
    .on('line', (line) => { if (line === 'quit') process.exit(0); })
    .on('close', () => process.exit(0));
}
