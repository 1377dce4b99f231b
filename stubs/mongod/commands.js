// A small in-memory stand-in for a MongoDB server, for running and testing the entity cache
// where no MongoDB server can be installed.
//
// This file is the commands and the in-memory databases. Matching, projection, sort,
// aggregation and update operators are done by mingo; the glue here covers what mingo does not:
// upsert documents, the positional "$" and whole-document replacement.
'use strict';

const BSON = require('bson');
const mingo = require('mingo');

const MAX_WIRE_VERSION = 21; // MongoDB 7.0
const MAX_BATCH_BYTES = 16 * 1024 * 1024;
const DEFAULT_FIRST_BATCH = 101;

// dbName -> Map(collName -> { docs: [], ids: Set(idKey), indexes: [] })
const databases = new Map();
// cursor id (string) -> { ns, docs, pos }
const cursors = new Map();
let nextCursorId = 1;

class CommandError extends Error {
  constructor(code, codeName, message) {
    super(message);
    this.code = code;
    this.codeName = codeName;
  }
}

const nsNotFound = () => new CommandError(26, 'NamespaceNotFound', 'ns not found');

function getDb(dbName) {
  if (!databases.has(dbName)) databases.set(dbName, new Map());
  return databases.get(dbName);
}

function getColl(dbName, name, create) {
  const db = getDb(dbName);
  if (!db.has(name) && create) {
    db.set(name, { docs: [], ids: new Set(), indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
  }
  return db.get(name);
}

// A string that is the same for equal _id values (int 5 and double 5.0 both decode to 5).
const idKey = (id) => BSON.EJSON.stringify({ id }, { relaxed: false });
const showId = (id) => (typeof id === 'string' ? JSON.stringify(id) : BSON.EJSON.stringify(id, { relaxed: true }));
const sameBson = (a, b) => Buffer.compare(BSON.serialize(a), BSON.serialize(b)) === 0;

function dupKeyError(dbName, collName, id) {
  return new CommandError(11000, 'DuplicateKey',
    `E11000 duplicate key error collection: ${dbName}.${collName} index: _id_ dup key: { _id: ${showId(id)} }`);
}

function insertDoc(dbName, collName, coll, doc) {
  if (doc._id === undefined) doc = { _id: new BSON.ObjectId(), ...doc };
  const key = idKey(doc._id);
  if (coll.ids.has(key)) throw dupKeyError(dbName, collName, doc._id);
  coll.ids.add(key);
  coll.docs.push(doc);
  return doc;
}

// ---- cursors -------------------------------------------------------------------------------

function takeBatch(cursor, batchSize) {
  const batch = [];
  let bytes = 0;
  while (cursor.pos < cursor.docs.length && (!batchSize || batch.length < batchSize)) {
    const doc = cursor.docs[cursor.pos];
    bytes += BSON.calculateObjectSize(doc);
    if (batch.length && bytes > MAX_BATCH_BYTES) break;
    batch.push(doc);
    cursor.pos++;
  }
  return batch;
}

function cursorReply(ns, docs, batchSize, singleBatch) {
  const cursor = { ns, docs, pos: 0 };
  const firstBatch = batchSize === 0 ? [] : takeBatch(cursor, batchSize ?? DEFAULT_FIRST_BATCH);
  let id = 0;
  if (!singleBatch && cursor.pos < docs.length) {
    id = nextCursorId++;
    cursors.set(String(id), cursor);
  }
  return { cursor: { firstBatch, id: BSON.Long.fromNumber(id), ns }, ok: 1 };
}

// ---- glue for what mingo does not do -------------------------------------------------------

const isOperatorUpdate = (u) => Object.keys(u).some((k) => k.startsWith('$'));

// mingo's own "$" handling cannot find the element when the array is on a dotted path, so the
// "$" is replaced by the index of the first element that matches the filter's condition on it.
function resolvePositional(update, filter, doc) {
  const out = {};
  for (const [op, fields] of Object.entries(update)) {
    out[op] = {};
    for (const [path, value] of Object.entries(fields)) {
      const parts = path.split('.');
      const at = parts.indexOf('$');
      if (at < 0) { out[op][path] = value; continue; }
      const prefix = parts.slice(0, at).join('.');
      const key = Object.keys(filter).find((k) => k === prefix || k.startsWith(prefix + '.'));
      const arr = parts.slice(0, at).reduce((o, k) => (o == null ? undefined : o[k]), doc);
      let index = -1;
      if (key !== undefined && Array.isArray(arr)) {
        const query = new mingo.Query({ ['e' + key.slice(prefix.length)]: filter[key] });
        index = arr.findIndex((e) => query.test({ e: [e] }));
      }
      if (index < 0) {
        throw new CommandError(2, 'BadValue', 'The positional operator did not find the match needed from the query.');
      }
      parts[at] = String(index);
      out[op][parts.join('.')] = value;
    }
  }
  return out;
}

// An upsert that matched nothing starts from the filter's equality fields.
function upsertBase(filter) {
  const equalities = {};
  const collect = (f) => {
    for (const [k, v] of Object.entries(f)) {
      if (k === '$and') v.forEach(collect);
      else if (k.startsWith('$')) continue;
      else if (v && typeof v === 'object' && !Array.isArray(v) && Object.keys(v).some((x) => x.startsWith('$'))) {
        if ('$eq' in v) equalities[k] = v.$eq;
      } else equalities[k] = v;
    }
  };
  collect(filter);
  const doc = {};
  if ('_id' in equalities) doc._id = equalities._id;
  delete equalities._id;
  if (Object.keys(equalities).length) mingo.update(doc, { $set: equalities });
  return doc;
}

// Applies one update statement to one stored document; returns true if the document changed.
function applyUpdate(coll, index, stmt) {
  const doc = coll.docs[index];
  if (!isOperatorUpdate(stmt.u)) {
    const { _id, ...rest } = stmt.u;
    if (_id !== undefined && idKey(_id) !== idKey(doc._id)) {
      throw new CommandError(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
    }
    const replacement = { _id: doc._id, ...rest };
    if (sameBson(doc, replacement)) return false;
    coll.docs[index] = replacement;
    return true;
  }
  const update = resolvePositional(stmt.u, stmt.q, doc);
  return mingo.update(doc, update, stmt.arrayFilters).length > 0;
}

function runUpdate(dbName, collName, coll, stmt, i, result) {
  const query = new mingo.Query(stmt.q || {});
  let matched = 0;
  for (let d = 0; d < coll.docs.length; d++) {
    if (!query.test(coll.docs[d])) continue;
    matched++;
    if (applyUpdate(coll, d, stmt)) result.nModified++;
    if (!stmt.multi) break;
  }
  result.n += matched;
  if (matched || !stmt.upsert) return;
  let doc = upsertBase(stmt.q || {});
  if (isOperatorUpdate(stmt.u)) {
    mingo.update(doc, stmt.u, stmt.arrayFilters);
  } else {
    const { _id, ...rest } = stmt.u;
    doc = { _id: _id !== undefined ? _id : doc._id, ...rest };
  }
  doc = insertDoc(dbName, collName, coll, doc);
  result.n++;
  result.upserted.push({ index: i, _id: doc._id });
}

// Runs each statement of an insert/update/delete; ordered batches stop at the first error.
function eachStatement(cmd, statements, fn) {
  const writeErrors = [];
  statements.forEach((stmt, i) => {
    if (writeErrors.length && cmd.ordered !== false) return;
    try {
      fn(stmt, i);
    } catch (err) {
      writeErrors.push({ index: i, code: err.code || 2, errmsg: err.message });
    }
  });
  return writeErrors;
}

// ---- commands ------------------------------------------------------------------------------

function hello(dbName, cmd, conn) {
  return {
    helloOk: true,
    ismaster: true,
    isWritablePrimary: true,
    maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000,
    maxWriteBatchSize: 100000,
    localTime: new Date(),
    logicalSessionTimeoutMinutes: 30,
    connectionId: conn.id,
    minWireVersion: 0,
    maxWireVersion: MAX_WIRE_VERSION,
    readOnly: false,
    ok: 1,
  };
}

const commands = {
  hello,
  ismaster: hello,
  isMaster: hello,
  ping: () => ({ ok: 1 }),
  buildInfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], bits: 64, maxBsonObjectSize: 16 * 1024 * 1024, ok: 1 }),
  buildinfo: () => commands.buildInfo(),
  endSessions: () => ({ ok: 1 }),

  listCollections(dbName, cmd) {
    let infos = [...getDb(dbName).keys()].map((name) => ({
      name, type: 'collection', options: {}, info: { readOnly: false },
    }));
    if (cmd.filter) infos = mingo.find(infos, cmd.filter).all();
    if (cmd.nameOnly) infos = infos.map(({ name, type }) => ({ name, type }));
    return cursorReply(`${dbName}.$cmd.listCollections`, infos, cmd.cursor?.batchSize);
  },

  create(dbName, cmd) {
    getColl(dbName, cmd.create, true); // an existing collection is fine, as in MongoDB 7
    return { ok: 1 };
  },

  drop(dbName, cmd) {
    const db = getDb(dbName);
    if (!db.has(cmd.drop)) throw nsNotFound();
    const nIndexesWas = db.get(cmd.drop).indexes.length;
    db.delete(cmd.drop);
    return { nIndexesWas, ns: `${dbName}.${cmd.drop}`, ok: 1 };
  },

  createIndexes(dbName, cmd) {
    const created = !getDb(dbName).has(cmd.createIndexes);
    const coll = getColl(dbName, cmd.createIndexes, true);
    const numIndexesBefore = coll.indexes.length;
    for (const spec of cmd.indexes) {
      if (!coll.indexes.some((ix) => ix.name === spec.name)) coll.indexes.push({ v: 2, ...spec });
    }
    return { numIndexesBefore, numIndexesAfter: coll.indexes.length, createdCollectionAutomatically: created, ok: 1 };
  },

  dropIndexes(dbName, cmd) {
    const coll = getColl(dbName, cmd.dropIndexes, false);
    if (!coll) throw nsNotFound();
    const nIndexesWas = coll.indexes.length;
    if (cmd.index === '*') {
      coll.indexes = coll.indexes.filter((ix) => ix.name === '_id_');
    } else {
      for (const name of [].concat(cmd.index)) {
        const match = (ix) => (typeof name === 'string' ? ix.name === name : sameBson(ix.key, name));
        if (!coll.indexes.some(match)) {
          throw new CommandError(27, 'IndexNotFound', `index not found with name [${typeof name === 'string' ? name : JSON.stringify(name)}]`);
        }
        coll.indexes = coll.indexes.filter((ix) => !match(ix) || ix.name === '_id_');
      }
    }
    return { nIndexesWas, ok: 1 };
  },

  listIndexes(dbName, cmd) {
    const coll = getColl(dbName, cmd.listIndexes, false);
    if (!coll) throw nsNotFound();
    return cursorReply(`${dbName}.${cmd.listIndexes}`, coll.indexes, cmd.cursor?.batchSize);
  },

  find(dbName, cmd) {
    const coll = getColl(dbName, cmd.find, false);
    const options = cmd.collation ? { collation: cmd.collation } : {};
    let docs = [];
    if (coll) {
      const cursor = mingo.find(coll.docs, cmd.filter || {}, cmd.projection, options);
      if (cmd.sort) cursor.sort(cmd.sort);
      if (cmd.skip) cursor.skip(cmd.skip);
      if (cmd.limit) cursor.limit(Math.abs(cmd.limit));
      docs = cursor.all();
    }
    return cursorReply(`${dbName}.${cmd.find}`, docs, cmd.batchSize, cmd.singleBatch || cmd.limit < 0);
  },

  aggregate(dbName, cmd) {
    const coll = getColl(dbName, cmd.aggregate, false);
    const options = cmd.collation ? { collation: cmd.collation } : {};
    const docs = mingo.aggregate(coll ? coll.docs : [], cmd.pipeline, options);
    return cursorReply(`${dbName}.${cmd.aggregate}`, docs, cmd.cursor?.batchSize);
  },

  getMore(dbName, cmd) {
    const key = String(cmd.getMore);
    const cursor = cursors.get(key);
    if (!cursor) throw new CommandError(43, 'CursorNotFound', `cursor id ${key} not found`);
    const nextBatch = takeBatch(cursor, cmd.batchSize);
    let id = Number(key);
    if (cursor.pos >= cursor.docs.length) {
      cursors.delete(key);
      id = 0;
    }
    return { cursor: { nextBatch, id: BSON.Long.fromNumber(id), ns: cursor.ns }, ok: 1 };
  },

  killCursors(dbName, cmd) {
    const cursorsKilled = [];
    const cursorsNotFound = [];
    for (const id of cmd.cursors) {
      (cursors.delete(String(id)) ? cursorsKilled : cursorsNotFound).push(BSON.Long.fromNumber(Number(id)));
    }
    return { cursorsKilled, cursorsNotFound, cursorsAlive: [], cursorsUnknown: [], ok: 1 };
  },

  insert(dbName, cmd) {
    const coll = getColl(dbName, cmd.insert, true);
    let n = 0;
    const writeErrors = eachStatement(cmd, cmd.documents, (doc) => {
      insertDoc(dbName, cmd.insert, coll, doc);
      n++;
    });
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },

  update(dbName, cmd) {
    const coll = getColl(dbName, cmd.update, true);
    const result = { n: 0, nModified: 0, upserted: [] };
    const writeErrors = eachStatement(cmd, cmd.updates, (stmt, i) => runUpdate(dbName, cmd.update, coll, stmt, i, result));
    const reply = { n: result.n, nModified: result.nModified };
    if (result.upserted.length) reply.upserted = result.upserted;
    if (writeErrors.length) reply.writeErrors = writeErrors;
    reply.ok = 1;
    return reply;
  },

  delete(dbName, cmd) {
    const coll = getColl(dbName, cmd.delete, false);
    let n = 0;
    const writeErrors = eachStatement(cmd, cmd.deletes, (stmt) => {
      if (!coll) return;
      const query = new mingo.Query(stmt.q || {});
      let deleted = 0;
      coll.docs = coll.docs.filter((doc) => {
        if ((stmt.limit === 1 && deleted > 0) || !query.test(doc)) return true;
        coll.ids.delete(idKey(doc._id));
        deleted++;
        return false;
      });
      n += deleted;
    });
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },
};

function runCommand(dbName, cmd, conn) {
  const name = Object.keys(cmd)[0];
  const fn = Object.prototype.hasOwnProperty.call(commands, name) ? commands[name] : null;
  if (!fn) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return fn(dbName, cmd, conn);
  } catch (err) {
    return { ok: 0, errmsg: err.message, code: err.code || 2, codeName: err.codeName || 'BadValue' };
  }
}

module.exports = { runCommand };
