// A small in-memory stand-in for a MongoDB server, for running and testing the entity cache
// where no MongoDB server can be installed.
//
// This file is the wire protocol: it reads OP_QUERY (only for the driver's first hello on a
// connection) and OP_MSG messages, hands each command document to commands.js and writes the
// reply. Usage: node server.js [--port 27017]   (listens on 127.0.0.1 only)
'use strict';

const net = require('net');
const BSON = require('bson');
const { runCommand } = require('./commands');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;

const MSG_CHECKSUM_PRESENT = 1 << 0;
const MSG_MORE_TO_COME = 1 << 1;

// Regular expressions arrive as JS RegExp (bsonRegExp: false) so mingo can use them; Int32,
// Int64 that fits in a double, and Double arrive as JS numbers (promoteValues).
const DESERIALIZE_OPTIONS = { promoteValues: true, bsonRegExp: false };
const SERIALIZE_OPTIONS = { ignoreUndefined: true };

let nextRequestId = 1;
let nextConnectionId = 1;

function decodeDoc(buf, offset) {
  const size = buf.readInt32LE(offset);
  return { doc: BSON.deserialize(buf.subarray(offset, offset + size), DESERIALIZE_OPTIONS), size };
}

function readCString(buf, offset) {
  const end = buf.indexOf(0, offset);
  return { str: buf.toString('utf8', offset, end), next: end + 1 };
}

function header(length, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(length, 0);
  h.writeInt32LE(nextRequestId++, 4);
  h.writeInt32LE(responseTo, 8);
  h.writeInt32LE(opCode, 12);
  return h;
}

// OP_MSG: flagBits, then sections. Kind 0 is the command body; kind 1 is a document sequence
// (the driver sends insert "documents", update "updates" and delete "deletes" this way), which
// becomes an array field of the command.
function parseOpMsg(buf) {
  const flags = buf.readUInt32LE(16);
  const end = buf.length - (flags & MSG_CHECKSUM_PRESENT ? 4 : 0);
  let pos = 20;
  let body = null;
  const sequences = {};
  while (pos < end) {
    const kind = buf[pos++];
    if (kind === 0) {
      const { doc, size } = decodeDoc(buf, pos);
      body = doc;
      pos += size;
    } else if (kind === 1) {
      const seqEnd = pos + buf.readInt32LE(pos);
      const { str: id, next } = readCString(buf, pos + 4);
      const docs = [];
      for (let p = next; p < seqEnd;) {
        const { doc, size } = decodeDoc(buf, p);
        docs.push(doc);
        p += size;
      }
      sequences[id] = docs;
      pos = seqEnd;
    } else {
      throw new Error('unknown OP_MSG section kind ' + kind);
    }
  }
  Object.assign(body, sequences);
  return { flags, body };
}

function opMsgReply(responseTo, doc) {
  const payload = BSON.serialize(doc, SERIALIZE_OPTIONS);
  const prefix = Buffer.alloc(5); // flagBits 0, section kind 0
  return Buffer.concat([header(16 + 5 + payload.length, responseTo, OP_MSG), prefix, payload]);
}

// OP_QUERY: flags, fullCollectionName, numberToSkip, numberToReturn, query. Only commands on
// "<db>.$cmd" are answered; the reply is an OP_REPLY with one document.
function handleOpQuery(buf, requestId, conn) {
  const { str: ns, next } = readCString(buf, 20);
  let { doc } = decodeDoc(buf, next + 8);
  if (doc.$query) doc = doc.$query;
  const dbName = ns.split('.')[0];
  const reply = ns.endsWith('.$cmd')
    ? runCommand(dbName, doc, conn)
    : { ok: 0, errmsg: 'OP_QUERY is only supported for commands', code: 352, codeName: 'UnsupportedOpQueryCommand' };
  const payload = BSON.serialize(reply, SERIALIZE_OPTIONS);
  const fields = Buffer.alloc(20); // responseFlags, cursorID (int64), startingFrom, numberReturned
  fields.writeInt32LE(1, 16);
  return Buffer.concat([header(16 + 20 + payload.length, requestId, OP_REPLY), fields, payload]);
}

function handleMessage(buf, conn) {
  const requestId = buf.readInt32LE(4);
  const opCode = buf.readInt32LE(12);
  if (opCode === OP_QUERY) return handleOpQuery(buf, requestId, conn);
  if (opCode !== OP_MSG) throw new Error('unsupported opCode ' + opCode);
  const { flags, body } = parseOpMsg(buf);
  const reply = runCommand(body.$db || 'admin', body, conn);
  return flags & MSG_MORE_TO_COME ? null : opMsgReply(requestId, reply);
}

function onConnection(socket) {
  const conn = { id: nextConnectionId++ };
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = pending.length ? Buffer.concat([pending, chunk]) : chunk;
    while (pending.length >= 4) {
      const length = pending.readInt32LE(0);
      if (pending.length < length) break;
      const message = pending.subarray(0, length);
      pending = pending.subarray(length);
      try {
        const reply = handleMessage(message, conn);
        if (reply) socket.write(reply);
      } catch (err) {
        console.error(`connection ${conn.id}: ${err.stack || err}`);
        socket.destroy();
        return;
      }
    }
  });
  socket.on('error', () => {});
}

function parsePort(argv) {
  const i = argv.indexOf('--port');
  return i >= 0 ? Number(argv[i + 1]) : 27017;
}

const port = parsePort(process.argv.slice(2));
net.createServer(onConnection).listen(port, '127.0.0.1', () => {
  console.log(`in-memory mongod stub listening on 127.0.0.1:${port}`);
});
