// Stand-in for the RALNOVO cloud hub, which commands the Equipment Hub and can't be had here.
// A socket.io server on 127.0.0.1:<port>: it answers the program's `hi` with `hi`, prints every
// event it receives (one line: name and JSON), relays each event to the other clients, emits
// each `EventName {json}` line typed on its standard input, and takes the HTTP POSTs that
// uploads are sent to (uploadUrl http://127.0.0.1:<port>/upload), printing each and answering 200.
const http = require('http');
const readline = require('readline');
const { Server } = require('socket.io');

const port = parseInt(process.argv[2] || '3000', 10);

const server = http.createServer((req, res) => {
  if (req.method !== 'POST' || req.url.startsWith('/socket.io')) return;
  let body = '';
  req.on('data', (chunk) => { body += chunk; });
  req.on('end', () => {
    console.log('POST ' + req.url + ' ' + JSON.stringify({ authorization: req.headers.authorization || '', body }));
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end('{}');
  });
});

const io = new Server(server, { allowEIO3: true, maxHttpBufferSize: 1e8 });

io.on('connection', (socket) => {
  console.log('connection ' + JSON.stringify(socket.id));
  socket.onAny((name, ...args) => {
    console.log(name + ' ' + JSON.stringify(args.length === 1 ? args[0] : args));
    socket.broadcast.emit(name, ...args);
    if (name === 'hi') socket.emit('hi', 'hi');
  });
  socket.on('disconnect', () => console.log('disconnect ' + JSON.stringify(socket.id)));
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const space = line.indexOf(' ');
  if (line.trim() === '') return;
  const name = space < 0 ? line.trim() : line.slice(0, space);
  const data = space < 0 ? undefined : JSON.parse(line.slice(space + 1));
  io.emit(name, data);
});

server.listen(port, '127.0.0.1', () => console.log('listening ' + port));
