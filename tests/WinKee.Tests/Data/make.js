// Makes the test files next to this script: cd to a folder with kdbxweb 2.1.1 installed, then node path/to/make.js.
const fs = require('fs');
const path = require('path');
const kdbxweb = require(require.resolve('kdbxweb', { paths: [process.cwd()] }));
const pv = (s) => kdbxweb.ProtectedValue.fromString(s);
const out = (name, data) => fs.writeFileSync(path.join(__dirname, name), Buffer.from(data));

function entry(db, group, title, user, pass) {
    const e = db.createEntry(group);
    if (title) e.fields.set('Title', title);
    e.fields.set('UserName', user);
    e.fields.set('Password', pv(pass || ''));
    return e;
}

function create(password, keyFile, name) {
    const db = kdbxweb.Kdbx.create(new kdbxweb.Credentials(password && pv(password), keyFile), name);
    db.setVersion(3);
    db.header.keyEncryptionRounds = 6000;
    return db;
}

(async () => {
    const db = create('demo', null, 'Demo');
    const root = db.getDefaultGroup();
    root.name = 'Demo';
    const mail = entry(db, root, 'Mail', 'alice', 'old-Mail-pass');
    mail.pushHistory();
    mail.fields.set('Password', pv('s3cret-Mail!'));
    mail.fields.set('URL', 'https://mail.example/');
    mail.fgColor = '#FF0000';
    const bank = entry(db, root, 'bank', 'bob', 'money');
    bank.times.expires = true;
    bank.times.expiryTime = new Date(Date.UTC(2020, 0, 2, 3, 4, 5));
    entry(db, root, null, 'nobody', 'x');
    entry(db, root, 'Zeta', 'zed', 'z');
    const work = db.createGroup(root, 'Work');
    entry(db, work, 'Server', 'root', 'Tr0ub4dor&3');
    entry(db, db.createGroup(work, 'Deep'), 'Vault', 'v', 'v');
    db.meta.recycleBinEnabled = true;
    db.remove(entry(db, root, 'Trashed', 't', 't'));
    const demo = await db.save();
    out('demo.kdbx', demo);

    // slow.kdbx: demo.kdbx with TransformRounds (header field 6) set to 2^36.
    const slow = Buffer.from(demo);
    for (let pos = 12; slow[pos] !== 0; pos += 3 + slow.readUInt16LE(pos + 1)) {
        if (slow[pos] === 6) slow.writeBigUInt64LE(2n ** 36n, pos + 3);
    }
    out('slow.kdbx', slow);

    const key = await kdbxweb.Credentials.createRandomKeyFile(1);
    out('keyfile.key', key);
    const kf = create('demo', key, 'Keyed');
    entry(kf, kf.getDefaultGroup(), 'Keyed', 'k', 'k');
    out('keyfile.kdbx', await kf.save());
    out('keyonly.kdbx', await create(null, key, 'KeyOnly').save());

    out('old.kdb', Buffer.from('03d9a29a65fb4bb5' + '00'.repeat(116), 'hex'));
    out('notadb.txt', 'This is a plain text file, not a database.\n');
})();
