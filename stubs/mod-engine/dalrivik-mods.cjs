// Stand-in for the maker's mod engine (its real dalrivik-mods.cjs is not available); speaks the same protocol.
//
// Usage: node dalrivik-mods.cjs install [target-folder]
//   Copies every file under the source folder (DALRIVIK_MODS_SOURCE, else ./mods beside this
//   script) into the target folder (the argument, else DALRIVIK_MODS_TARGET), keeping sub-folders.
// Protocol: one JSON object per stdout line.
//   event:  {"type":"note"|"<phase>","message":"...","progress":0..1}
//   result: {"type":"result","ok":true|false,"message":"..."}   (last line)
'use strict';

const fs = require('fs');
const path = require('path');

function send(object) {
  process.stdout.write(JSON.stringify(object) + '\n');
}

function finish(ok, message) {
  send({ type: 'result', ok, message });
  process.exitCode = ok ? 0 : 1;
}

function listFiles(root, relative = '') {
  const files = [];
  for (const entry of fs.readdirSync(path.join(root, relative), { withFileTypes: true })) {
    const name = path.join(relative, entry.name);
    if (entry.isDirectory()) files.push(...listFiles(root, name));
    else if (entry.isFile()) files.push(name);
  }
  return files;
}

function install(argument) {
  const source = process.env.DALRIVIK_MODS_SOURCE || path.join(__dirname, 'mods');
  const target = argument || process.env.DALRIVIK_MODS_TARGET;
  if (!target) return finish(false, 'Chưa có thư mục đích để cài mod');
  if (!fs.existsSync(source)) return finish(false, 'Không tìm thấy thư mục mod: ' + source);

  send({ type: 'note', message: 'Nguồn: ' + source });
  const files = listFiles(source);
  files.forEach((file, index) => {
    const destination = path.join(target, file);
    fs.mkdirSync(path.dirname(destination), { recursive: true });
    fs.copyFileSync(path.join(source, file), destination);
    send({ type: 'note', message: file });
    send({ type: 'copy', message: 'Đang chép mod', progress: (index + 1) / files.length });
  });
  finish(true, 'Đã cài ' + files.length + ' tệp mod vào ' + target);
}

const [command, argument] = process.argv.slice(2);
try {
  if (command === 'install') install(argument);
  else finish(false, 'Lệnh không hỗ trợ: ' + (command || '(trống)'));
} catch (error) {
  finish(false, 'Lỗi cài mod: ' + error.message);
}
