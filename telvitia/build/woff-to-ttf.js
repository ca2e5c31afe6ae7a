// Unpacks WOFF 1.0 font files into plain TrueType (.ttf) files, which GDI+ (PrivateFontCollection)
// can load. Used by telvitia.csproj: node woff-to-ttf.js <output folder> <file.woff>...
// WOFF only wraps the sfnt tables (each zlib-compressed when that is smaller), so the tables are
// inflated and written back behind a fresh table directory.
const fs = require('fs'), path = require('path'), zlib = require('zlib');
const [outDir, ...inputs] = process.argv.slice(2);
fs.mkdirSync(outDir, { recursive: true });
for (const input of inputs) {
  const woff = fs.readFileSync(input);
  if (woff.readUInt32BE(0) !== 0x774F4646) throw new Error(input + ' is not a WOFF 1.0 file');
  const count = woff.readUInt16BE(12), tables = [];
  for (let i = 0; i < count; i++) {
    const at = 44 + i * 20, offset = woff.readUInt32BE(at + 4), compLength = woff.readUInt32BE(at + 8), origLength = woff.readUInt32BE(at + 12);
    const raw = woff.subarray(offset, offset + compLength);
    tables.push({ tag: woff.readUInt32BE(at), checksum: woff.readUInt32BE(at + 16), data: compLength < origLength ? zlib.inflateSync(raw) : raw });
  }
  let power = 1; while (power * 2 <= count) power *= 2;
  const header = Buffer.alloc(12 + count * 16);
  header.writeUInt32BE(woff.readUInt32BE(4), 0); header.writeUInt16BE(count, 4);
  header.writeUInt16BE(power * 16, 6); header.writeUInt16BE(Math.log2(power), 8); header.writeUInt16BE(count * 16 - power * 16, 10);
  const parts = [header]; let offset = header.length;
  tables.forEach((table, i) => {
    header.writeUInt32BE(table.tag, 12 + i * 16); header.writeUInt32BE(table.checksum, 16 + i * 16);
    header.writeUInt32BE(offset, 20 + i * 16); header.writeUInt32BE(table.data.length, 24 + i * 16);
    const padded = Buffer.alloc((table.data.length + 3) & ~3); table.data.copy(padded);
    if (table.tag === 0x68656164) { table.head = offset; padded.writeUInt32BE(0, 8); } // 'head': checkSumAdjustment recomputed below
    parts.push(padded); offset += padded.length;
  });
  const font = Buffer.concat(parts);
  let sum = 0; for (let i = 0; i < font.length; i += 4) sum = (sum + font.readUInt32BE(i)) >>> 0;
  const head = tables.find(table => table.head !== undefined);
  if (head) font.writeUInt32BE((0xB1B0AFBA - sum) >>> 0, head.head + 8);
  fs.writeFileSync(path.join(outDir, path.basename(input).replace(/\.woff$/i, '.ttf')), font);
}
