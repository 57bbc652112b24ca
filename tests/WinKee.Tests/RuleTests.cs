// In-process tests of the rules the app rests on: the app PIN, password strength, entry colours, page state.
using System;
using System.Linq;
using KeePassLib;
using WinKee.Common;
using WinKee.Models;
using Xunit;

namespace WinKee.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a KeePassLib entry with its foreground colour and its Title and Password strings,
        /// the raw form that the PasswordEntry and PasswordGroup wrappers are built from.
        /// </summary>
        private static PwEntry Entry(string title, string password, string color)
        {
            PwEntry entry = new PwEntry { ForegroundColor = color };
            entry.Strings.Set("Title", new ProtectedString(title));
            entry.Strings.Set("Password", new ProtectedString(password));
            return entry;
        }

        [Fact]
        public void PinIsVerifiedAgainstItsProtectedForm()
        {
            string stored = PasswordSecurity.ProtectAppPassword("1234");
            Assert.NotEqual("1234", stored);
            Assert.True(PasswordSecurity.VerifyAppPassword("1234", stored));
            Assert.False(PasswordSecurity.VerifyAppPassword("1235", stored));
            // Protecting the same PIN twice gives different stored forms, so a check has to go
            // through VerifyAppPassword rather than comparing strings.
            Assert.NotEqual(stored, PasswordSecurity.ProtectAppPassword("1234"));
            // A PIN stored before each one got its own salt still opens the app.
            Assert.True(PasswordSecurity.VerifyAppPassword("1234", "n57MJKr79RTIub7qrg5grS3w3MIkbKGcR3NF2Aqa5if="));
        }

        /// <summary>
        /// Each expected percent is a multiple of 1/128, which a double holds exactly, so the exact
        /// Assert.Equal on a double can pass.
        /// </summary>
        [Theory]
        [InlineData("money", "Very weak", 0.1796875)]
        [InlineData("s3cret-Mail!", "Weak", 0.609375)]
        [InlineData("Xk9#mQ2$vL7!pR4&", "Moderate", 0.8125)]
        [InlineData("Xk9#mQ2$vL7!pR4&wZ", "Strong", 0.9140625)]
        [InlineData("Xk9#mQ2$vL7!pR4&wZ5*hN8@jB3^tY6%", "Very strong", 1.0)]
        public void StrengthBands(string password, string strength, double percent)
        {
            // The strength label and the percent are both read back from the Password that was
            // just set.
            PasswordEntry entry = new PasswordEntry { Password = password };
            Assert.Equal(strength, entry.PasswordStrength);
            Assert.Equal(percent, entry.PasswordEntropyPercent);
        }

        [Fact]
        public void OnlySixDigitHexColoursAreKept()
        {
            // The colour is kept whether or not it has a leading '#', and in either letter case.
            Assert.Equal("#FF0000", new PasswordEntry(Entry("a", "", "#FF0000")).ForegroundColor);
            Assert.Equal("00ff7f", new PasswordEntry(Entry("a", "", "00ff7f")).ForegroundColor);
            // An empty value, a three-digit hex value and a colour name all come back as null.
            Assert.Null(new PasswordEntry(Entry("a", "", "")).ForegroundColor);
            Assert.Null(new PasswordEntry(Entry("a", "", "#F00")).ForegroundColor);
            Assert.Null(new PasswordEntry(Entry("a", "", "red")).ForegroundColor);
        }

        [Fact]
        public void GroupSurvivesSerialization()
        {
            PwGroup root = new PwGroup { Name = "Root" };
            root.Entries.Add(Entry("Zeta", "z", "#00FF00"));
            root.Entries.Add(Entry("Mail", "s3cret", ""));
            root.Entries[1].Strings.Set("URL", new ProtectedString("https://mail.example/"));
            PasswordGroup group = new PasswordGroup(root);
            // The sub-group is added to the wrapper after it is built, so the round trip must also
            // carry groups added later.
            group.Groups.Add(new PasswordGroup(new PwGroup { Name = "Work" }));

            PasswordGroup copy = Serialization.Deserialize<PasswordGroup>(Serialization.Serialize(group));
            Assert.Equal("Root", copy.GroupName);
            Assert.Equal(2, copy.EntryCount);
            // The entries come back as Mail then Zeta, the reverse of the order they were added,
            // so index 0 is the Mail entry whose URL was set through root.Entries[1].
            Assert.Equal(new[] { "Mail", "Zeta" }, copy.Entries.Select(e => e.Title));
            Assert.Equal("s3cret", copy.Entries[0].Password);
            Assert.Equal(new Uri("https://mail.example/"), copy.Entries[0].Url);
            Assert.Equal("#00FF00", copy.Entries[1].ForegroundColor);
            // The grouping key 'Z' matches the first letter of the title "Zeta".
            Assert.Equal('Z', copy.Entries[1].GroupingKey);
            Assert.Equal("Work", copy.Groups.Single().GroupName);
        }
    }
}
