// Stand-in for a Fluke (Tracker) electrometer on a serial line, run by socat on a pseudo-terminal:
//   socat pty,link=COM5,raw,echo=0 EXEC:"node fluke.js 7.123E-09 C"
// It answers "R169\r" (read the displayed measurement) with the reading given at its start and "\r",
// and takes "Z" (reset) without answering.
const reading = process.argv.slice(2).join(' ') || '7.123E-09 C';
let buffer = '';

process.stdin.on('data', (data) => {
  buffer += data.toString('latin1');
  for (;;) {
    if (buffer.startsWith('Z')) {
      buffer = buffer.slice(1);
      continue;
    }
    const end = buffer.indexOf('\r');
    if (end < 0) break;
    const command = buffer.slice(0, end);
    buffer = buffer.slice(end + 1);
    if (command === 'R169') process.stdout.write(reading + '\r');
  }
});
