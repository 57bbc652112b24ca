// In-process tests of the KDBX reader against the files in Data/ (made by Data/make.js).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using WinKeeLib.Keys;
using Xunit;

namespace WinKee.Tests
{
    /// <summary>
    /// Reads the sample databases in-process through KeePassLib; each test opens its own streams,
    /// so no state passes between tests.
    /// </summary>
    public class KdbxTests
    {
        /// <summary>
        /// The Data folder is looked up next to the test assembly, not in the source tree; the
        /// caller owns the returned stream and must dispose it.
        /// </summary>
        private static Stream Data(string name)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", name));
        }

        /// <summary>
        /// Builds the composite key from whichever of password and key file is given; a null leaves
        /// that part out, so passing null for both gives a key with no parts. The token reaches
        /// db.Open, so a test can stop a slow key derivation.
        /// </summary>
        private static PwDatabase Open(string file, string password, string keyFile = null, CancellationToken token = default)
        {
            CompositeKey key = new CompositeKey();
            if (password != null)
            {
                key.AddUserKey(new KcpPassword(password));
            }
            if (keyFile != null)
            {
                // The key file stream is disposed as soon as the key is added, so whatever the key
                // needs from it has to be taken inside the KcpKeyFile constructor.
                using (Stream stream = Data(keyFile))
                {
                    key.AddUserKey(new KcpKeyFile(stream));
                }
            }
            PwDatabase db = new PwDatabase();
            using (Stream stream = Data(file))
            {
                db.Open(stream, key, null, token);
            }
            return db;
        }

        private static string Get(PwEntry entry, string field)
        {
            return entry.Strings.Get(field).ReadString();
        }

        [Fact]
        public void DemoOpensWithTreeAndValues()
        {
            PwDatabase db = Open("demo.kdbx", "demo");
            PwGroup root = db.RootGroup;
            Assert.Equal("Demo", root.Name);
            Assert.Null(root.ParentGroup);
            Assert.Equal(new[] { "Recycle Bin", "Work" }, root.Groups.Select(g => g.Name));
            // Entries come back in file order, not sorted: Mail precedes bank, and the untitled
            // entry compares as an empty string.
            Assert.Equal(new[] { "Mail", "bank", "", "Zeta" }, root.Entries.Select(e => Get(e, "Title")));

            PwEntry mail = root.Entries[0];
            Assert.Equal("alice", Get(mail, "UserName"));
            Assert.Equal("s3cret-Mail!", Get(mail, "Password"));
            Assert.Equal("https://mail.example/", Get(mail, "URL"));
            Assert.Equal("#FF0000", mail.ForegroundColor);
            Assert.False(mail.Expires);
            // Times are read as UTC, whatever the local zone of the machine running the tests.
            Assert.Equal(DateTimeKind.Utc, mail.LastModificationTime.Kind);
            // An entry with no colour gives an empty string rather than null.
            Assert.Equal(string.Empty, root.Entries[1].ForegroundColor);
            Assert.True(root.Entries[1].Expires);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), root.Entries[1].ExpiryTime);
            // Zeta's password comes after Mail's history in the keystream.
            Assert.Equal("z", Get(root.Entries[3], "Password"));

            PwGroup work = root.Groups[1];
            Assert.Same(root, work.ParentGroup);
            Assert.Equal("Tr0ub4dor&3", Get(work.Entries.Single(), "Password"));
            Assert.Equal("Vault", Get(work.Groups.Single().Entries.Single(), "Title"));

            Assert.True(db.RecycleBinEnabled);
            // The recycle bin is found by UUID, not by its name.
            PwGroup bin = root.Groups.Single(g => g.Uuid.Equals(db.RecycleBinUuid));
            Assert.Equal("Trashed", Get(bin.Entries.Single(), "Title"));
        }

        [Fact]
        public void KeyFileIsNeeded()
        {
            // Both key parts are needed for keyfile.kdbx, while the key file alone opens
            // keyonly.kdbx; a missing key file and a wrong password both fail as a bad key, not as
            // a format error.
            Assert.Equal("Keyed", Open("keyfile.kdbx", "demo", "keyfile.key").RootGroup.Name);
            Assert.Equal("KeyOnly", Open("keyonly.kdbx", null, "keyfile.key").RootGroup.Name);
            Assert.Throws<InvalidCompositeKeyException>(() => Open("keyfile.kdbx", "demo"));
            Assert.Throws<InvalidCompositeKeyException>(() => Open("demo.kdbx", "wrong"));
        }

        [Fact]
        public void OtherFilesAreRejected()
        {
            FormatException e = Assert.Throws<FormatException>(() => Open("notadb.txt", "demo"));
            Assert.Contains("The file signature is invalid.", e.Message);
            // A non-database file fails on its signature with FormatException, while an old .kdb
            // file gets its own OldFormatException.
            Assert.Throws<OldFormatException>(() => Open("old.kdb", "demo"));
        }

        [Fact]
        public void SlowUnlockCanBeCancelled()
        {
            PwDatabase db = new PwDatabase();
            using (Stream stream = Data("slow.kdbx"))
            {
                // Only the header is read here, so the rounds can be checked without paying for
                // the key derivation.
                db.ReadHeader(stream);
            }
            // 1 << 36 is 68,719,476,736 rounds, far more than can finish in 200 ms, so only the
            // cancellation can end the Open below.
            Assert.Equal(1UL << 36, db.KeyEncryptionRounds);
            using (CancellationTokenSource cts = new CancellationTokenSource(200))
            {
                // ThrowsAny also accepts types derived from OperationCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() => Open("slow.kdbx", "demo", null, cts.Token));
            }
        }
    }
}
