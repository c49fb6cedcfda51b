// Stand-in for a MongoDB server, which no registry serves here: it speaks MongoDB's wire protocol
// on a loopback port to the real driver and keeps every database in memory. Encoding is the `bson`
// package's; filters, projections, sorts, pipelines and update operators are `mingo`'s. Only the
// commands this library's jobs send are answered. Port: SECURITY_MONGODB_PORT (default 27117).
"use strict";

const net = require("net");
const { BSON, Long, Decimal128, ObjectId } = require("bson");
const { Query, Aggregator, update: applyUpdate } = require("mingo");

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;
const MAX_WIRE_VERSION = 21;

/** databases: name -> Map(collection name -> { docs: [], kinds: Map(path -> "long" | "decimal") }) */
const databases = new Map();

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name)) colls.set(name, { docs: [], kinds: new Map() });
  return colls.get(name);
}

// ---------------------------------------------------------------------------------------------
// Values. mingo compares, sums and sorts plain JS numbers only, so Int64 and Decimal128 are held
// as numbers, and each collection remembers which field paths came as which type so that they go
// back to the driver as they came.
// ---------------------------------------------------------------------------------------------

const isPlainObject = (v) => v !== null && typeof v === "object" && v.constructor === Object;

/** A path without array indexes and positional operators: "Lines.$[x].Price" is "Lines.Price". */
function normalizePath(path) {
  return path
    .split(".")
    .filter((part) => part !== "" && !/^\d+$/.test(part) && !part.startsWith("$"))
    .join(".");
}

function toNative(value, path, kinds) {
  if (value instanceof Long) {
    if (kinds) kinds.set(normalizePath(path), "long");
    return value.toNumber();
  }
  if (value instanceof Decimal128) {
    if (kinds) kinds.set(normalizePath(path), "decimal");
    return Number(value.toString());
  }
  if (Array.isArray(value)) return value.map((item) => toNative(item, path, kinds));
  if (isPlainObject(value)) {
    const result = {};
    for (const [key, item] of Object.entries(value)) {
      result[key] = toNative(item, path ? `${path}.${key}` : key, kinds);
    }
    return result;
  }
  return value;
}

/** An update document's values are recorded under the field they write, not under "$set". */
function updateToNative(update, kinds) {
  if (isReplacement(update)) return toNative(update, "", kinds);
  const result = {};
  for (const [operator, fields] of Object.entries(update)) {
    result[operator] = {};
    for (const [field, value] of Object.entries(fields)) result[operator][field] = toNative(value, field, kinds);
  }
  return result;
}

function fromNative(value, path, kinds) {
  if (typeof value === "number") {
    const kind = kinds.get(normalizePath(path));
    if (kind === "long" && Number.isInteger(value)) return Long.fromNumber(value);
    if (kind === "decimal") return Decimal128.fromString(String(value));
    return value;
  }
  if (Array.isArray(value)) return value.map((item) => fromNative(item, path, kinds));
  if (isPlainObject(value)) {
    const result = {};
    for (const [key, item] of Object.entries(value)) {
      result[key] = fromNative(item, path ? `${path}.${key}` : key, kinds);
    }
    return result;
  }
  return value;
}

/** A deep copy of plain objects and arrays; BSON values such as ObjectId are immutable and shared. */
function clone(value) {
  if (Array.isArray(value)) return value.map(clone);
  if (isPlainObject(value)) {
    const result = {};
    for (const [key, item] of Object.entries(value)) result[key] = clone(item);
    return result;
  }
  if (value instanceof Date) return new Date(value.getTime());
  return value;
}

function sameId(a, b) {
  if (a === b) return true;
  if (a === null || b === null || typeof a !== "object" || typeof b !== "object") return false;
  return a.constructor === b.constructor && BSON.serialize({ v: a }).equals(BSON.serialize({ v: b }));
}

// ---------------------------------------------------------------------------------------------
// Commands
// ---------------------------------------------------------------------------------------------

class CommandError extends Error {
  constructor(code, codeName, message) {
    super(message);
    this.code = code;
    this.codeName = codeName;
  }
}

const matches = (filter) => {
  const query = new Query(filter ?? {});
  return (doc) => query.test(doc);
};

function cursorReply(db, name, docs, kinds) {
  return {
    cursor: {
      id: Long.ZERO,
      ns: `${db}.${name}`,
      firstBatch: docs.map((doc) => fromNative(doc, "", kinds)),
    },
    ok: 1,
  };
}

function duplicateKey(db, name, doc) {
  return new CommandError(
    11000,
    "DuplicateKey",
    `E11000 duplicate key error collection: ${db}.${name} index: _id_ dup key: { _id: ${JSON.stringify(String(doc._id))} }`
  );
}

function insertDocument(db, name, coll, doc) {
  if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
  if (coll.docs.some((existing) => sameId(existing._id, doc._id))) throw duplicateKey(db, name, doc);
  coll.docs.push(doc);
  return doc;
}

/** The fields an upsert's filter fixes by equality, which a new document starts from. */
function equalityFields(filter, target = {}) {
  for (const [key, value] of Object.entries(filter ?? {})) {
    if (key === "$and") value.forEach((part) => equalityFields(part, target));
    else if (key.startsWith("$")) continue;
    else if (isPlainObject(value) && Object.keys(value).some((k) => k.startsWith("$"))) {
      if ("$eq" in value) target[key] = value.$eq;
    } else target[key] = value;
  }
  return target;
}

const isReplacement = (update) => !Object.keys(update).some((k) => k.startsWith("$"));

/** Applies an update to a copy of the document and says whether anything changed. */
function updateDocument(doc, update, arrayFilters, inserting) {
  if (isReplacement(update)) {
    const replaced = { _id: doc._id, ...clone(update) };
    if (replaced._id === undefined) delete replaced._id;
    return { doc: replaced, changed: BSON.serialize(replaced).compare(BSON.serialize(doc)) !== 0 };
  }
  const { $setOnInsert, ...operators } = update;
  const copy = clone(doc);
  if (inserting && $setOnInsert) {
    // The new document takes its _id here: an update operator may not write _id.
    const { _id, ...fields } = $setOnInsert;
    if (_id !== undefined) copy._id = _id;
    operators.$set = { ...(operators.$set ?? {}), ...fields };
  }
  const changed = Object.keys(operators).length > 0 && applyUpdate(copy, operators, arrayFilters).length > 0;
  return { doc: copy, changed };
}

/** Inserts what an update that matched nothing makes of its filter's equalities. */
function upsert(db, name, coll, filter, update, arrayFilters) {
  const { doc } = updateDocument(clone(equalityFields(filter)), update, arrayFilters, true);
  return insertDocument(db, name, coll, doc);
}

const commands = {
  isMaster: handshake,
  hello: handshake,

  insert(cmd, db) {
    const coll = collection(db, cmd.insert);
    const writeErrors = [];
    let n = 0;
    for (const [index, raw] of (cmd.documents ?? []).entries()) {
      try {
        insertDocument(db, cmd.insert, coll, toNative(raw, "", coll.kinds));
        n++;
      } catch (error) {
        if (!(error instanceof CommandError)) throw error;
        writeErrors.push({ index, code: error.code, errmsg: error.message });
        if (cmd.ordered !== false) break;
      }
    }
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },

  update(cmd, db) {
    const coll = collection(db, cmd.update);
    let n = 0;
    let nModified = 0;
    const upserted = [];
    const writeErrors = [];
    for (const [index, statement] of (cmd.updates ?? []).entries()) {
      try {
        const filter = toNative(statement.q ?? {}, "", null);
        const change = updateToNative(statement.u, coll.kinds);
        const arrayFilters = statement.arrayFilters ? toNative(statement.arrayFilters, "", null) : undefined;
        const test = matches(filter);
        let matched = 0;
        for (let i = 0; i < coll.docs.length; i++) {
          if (!test(coll.docs[i])) continue;
          matched++;
          const { doc, changed } = updateDocument(coll.docs[i], change, arrayFilters, false);
          if (changed) {
            coll.docs[i] = doc;
            nModified++;
          }
          if (!statement.multi) break;
        }
        n += matched;
        if (matched === 0 && statement.upsert) {
          const doc = upsert(db, cmd.update, coll, filter, change, arrayFilters);
          upserted.push({ index, _id: doc._id });
          n++;
        }
      } catch (error) {
        if (!(error instanceof CommandError)) throw error;
        writeErrors.push({ index, code: error.code, errmsg: error.message });
        if (cmd.ordered !== false) break;
      }
    }
    const reply = { n, nModified, ok: 1 };
    if (upserted.length) reply.upserted = upserted;
    if (writeErrors.length) reply.writeErrors = writeErrors;
    return reply;
  },

  delete(cmd, db) {
    const coll = collection(db, cmd.delete);
    let n = 0;
    for (const statement of cmd.deletes ?? []) {
      const test = matches(toNative(statement.q ?? {}, "", null));
      const limit = Number(statement.limit ?? 0);
      const kept = [];
      let removed = 0;
      for (const doc of coll.docs) {
        if ((limit === 0 || removed < limit) && test(doc)) removed++;
        else kept.push(doc);
      }
      coll.docs = kept;
      n += removed;
    }
    return { n, ok: 1 };
  },

  findAndModify(cmd, db) {
    const coll = collection(db, cmd.findAndModify);
    const filter = toNative(cmd.query ?? {}, "", null);
    const change = updateToNative(cmd.update, coll.kinds);
    const index = coll.docs.findIndex(matches(filter));
    const lastErrorObject = { n: 1, updatedExisting: index >= 0 };
    let value = null;
    if (index >= 0) {
      const { doc } = updateDocument(coll.docs[index], change, undefined, false);
      value = cmd.new ? doc : coll.docs[index];
      coll.docs[index] = doc;
    } else if (cmd.upsert) {
      const doc = upsert(db, cmd.findAndModify, coll, filter, change, undefined);
      lastErrorObject.upserted = doc._id;
      value = cmd.new ? doc : null;
    } else {
      lastErrorObject.n = 0;
    }
    return { lastErrorObject, value: value && fromNative(value, "", coll.kinds), ok: 1 };
  },

  find(cmd, db) {
    const coll = collection(db, cmd.find);
    let cursor = new Query(toNative(cmd.filter ?? {}, "", null)).find(coll.docs, cmd.projection);
    if (cmd.sort && Object.keys(cmd.sort).length) cursor = cursor.sort(toNative(cmd.sort, "", null));
    if (cmd.skip) cursor = cursor.skip(Number(cmd.skip));
    if (cmd.limit) cursor = cursor.limit(Math.abs(Number(cmd.limit)));
    return cursorReply(db, cmd.find, cursor.all(), coll.kinds);
  },

  aggregate(cmd, db) {
    const coll = collection(db, cmd.aggregate);
    const results = new Aggregator(toNative(cmd.pipeline, "", null)).run(coll.docs.map(clone));
    return cursorReply(db, cmd.aggregate, results, coll.kinds);
  },

  distinct(cmd, db) {
    const coll = collection(db, cmd.distinct);
    const docs = coll.docs.filter(matches(toNative(cmd.query ?? {}, "", null)));
    const [group] = new Aggregator([
      { $unwind: `$${cmd.key}` },
      { $group: { _id: null, values: { $addToSet: `$${cmd.key}` } } },
    ]).run(docs.map(clone));
    return { values: (group?.values ?? []).map((value) => fromNative(value, cmd.key, coll.kinds)), ok: 1 };
  },
};

let connectionCount = 0;

function handshake() {
  // No logicalSessionTimeoutMinutes: without it the driver sends no sessions and retries no writes.
  return {
    helloOk: true,
    ismaster: true,
    isWritablePrimary: true,
    maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000,
    maxWriteBatchSize: 100000,
    localTime: new Date(),
    connectionId: connectionCount,
    minWireVersion: 0,
    maxWireVersion: MAX_WIRE_VERSION,
    readOnly: false,
    ok: 1,
  };
}

function runCommand(body) {
  const name = Object.keys(body)[0];
  const db = body.$db ?? "admin";
  const handler = Object.prototype.hasOwnProperty.call(commands, name) ? commands[name] : null;
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: "CommandNotFound" };
  try {
    return handler(body, db);
  } catch (error) {
    if (error instanceof CommandError) return { ok: 0, errmsg: error.message, code: error.code, codeName: error.codeName };
    return { ok: 0, errmsg: String(error?.message ?? error), code: 2, codeName: "BadValue" };
  }
}

// ---------------------------------------------------------------------------------------------
// Wire protocol
// ---------------------------------------------------------------------------------------------

const DESERIALIZE = { promoteLongs: false, promoteValues: true, bsonRegExp: false };
let nextRequestId = 1;

function frame(opCode, responseTo, payload) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + payload.length, 0);
  header.writeInt32LE(nextRequestId++, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, payload]);
}

function cstring(buffer, offset) {
  const end = buffer.indexOf(0, offset);
  return [buffer.toString("utf8", offset, end), end + 1];
}

function handleQuery(message, requestId) {
  let offset = 20; // header and flags
  const [, afterName] = cstring(message, offset);
  offset = afterName + 8; // numberToSkip and numberToReturn
  const size = message.readInt32LE(offset);
  const query = BSON.deserialize(message.subarray(offset, offset + size), DESERIALIZE);
  const reply = runCommand(query.$query ?? query);
  const doc = BSON.serialize(reply, { ignoreUndefined: true });
  const head = Buffer.alloc(20);
  head.writeInt32LE(0, 0); // responseFlags
  head.writeBigInt64LE(0n, 4); // cursorID
  head.writeInt32LE(0, 12); // startingFrom
  head.writeInt32LE(1, 16); // numberReturned
  return frame(OP_REPLY, requestId, Buffer.concat([head, doc]));
}

function handleMsg(message, requestId) {
  let offset = 20; // header and flagBits
  let body = null;
  const sequences = {};
  while (offset < message.length) {
    const kind = message.readUInt8(offset++);
    const size = message.readInt32LE(offset);
    if (kind === 0) {
      body = BSON.deserialize(message.subarray(offset, offset + size), DESERIALIZE);
      offset += size;
    } else {
      const sectionEnd = offset + size;
      const [identifier, afterIdentifier] = cstring(message, offset + 4);
      const docs = [];
      for (let at = afterIdentifier; at < sectionEnd; ) {
        const docSize = message.readInt32LE(at);
        docs.push(BSON.deserialize(message.subarray(at, at + docSize), DESERIALIZE));
        at += docSize;
      }
      sequences[identifier] = docs;
      offset = sectionEnd;
    }
  }
  Object.assign(body, sequences);
  const reply = runCommand(body);
  const payload = Buffer.concat([Buffer.alloc(5), BSON.serialize(reply, { ignoreUndefined: true })]);
  return frame(OP_MSG, requestId, payload);
}

const server = net.createServer((socket) => {
  connectionCount++;
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const message = pending.subarray(0, length);
      pending = pending.subarray(length);
      const requestId = message.readInt32LE(4);
      const opCode = message.readInt32LE(12);
      if (opCode === OP_QUERY) socket.write(handleQuery(message, requestId));
      else if (opCode === OP_MSG) socket.write(handleMsg(message, requestId));
    }
  });
  socket.on("error", () => socket.destroy());
});

const port = Number(process.env.SECURITY_MONGODB_PORT || 27117);
server.listen(port, "127.0.0.1", () => console.log(`stand-in MongoDB server listening on 127.0.0.1:${port}`));
