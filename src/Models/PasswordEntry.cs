/*
 * Copies one KeePass entry into a flat record that a data contract can serialize. It keeps the
 * entry's strings, expiry and modification times, a checked colour, the backslash-joined group
 * path and a parsed URL. The parameterless constructor lets deserialization build it without a
 * PwEntry. Password strength values are computed lazily from Password, cached in one shared field
 * and left out of serialization.
 */
using KeePassLib;
using KeePassLib.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace WinKee.Models
{
    [DataContract]
    public class PasswordEntry 
    {
        /// <summary>
        /// Estimated bit count from QualityEstimation, null until one of the three strength
        /// properties is first read; all three then share it. It is not a data member, so a
        /// deserialized entry estimates again on first use.
        /// </summary>
        private uint? entropy;

        public PasswordEntry(PwEntry entry)
        {
            if (entry.Strings.Exists("Title"))
            {
                Title = entry.Strings.Get("Title").ReadString();
            }

            // Covers both a missing Title string and an empty one; the placeholder gets a space
            // GroupingKey instead of a letter.
            if (string.IsNullOrEmpty(Title))
            {
                Title = "(no title)";
                GroupingKey = ' ';
            }
            else
            {
                // Grouping key is the uppercased first character, e.g. "github" gives 'G'.
                GroupingKey = char.ToUpperInvariant(Title[0]);
            }

            UserName = entry.Strings.Exists("UserName") ? entry.Strings.Get("UserName").ReadString() : string.Empty;
            Password = entry.Strings.Exists("Password") ? entry.Strings.Get("Password").ReadString() : string.Empty;

            HasExpiration = entry.Expires;
            ExpirationTime = entry.ExpiryTime;
            ModificationTime = entry.LastModificationTime;

            // Only six-digit hex colours, with or without '#', are kept, e.g. "#ff8800" or
            // "FF8800"; anything else, including three-digit forms, leaves ForegroundColor null.
            if (Regex.IsMatch(entry.ForegroundColor, @"^#?[0-9a-f]{2}[0-9a-f]{2}[0-9a-f]{2}$", RegexOptions.IgnoreCase))
            {
                ForegroundColor = entry.ForegroundColor;
            }

            // Walks from the entry's parent up to the root, collecting names leaf first, then
            // reverses them, so root "Db" with child "Web" gives "Db\Web".
            List<string> pathElements = new List<string>();
            PwGroup pg = entry.ParentGroup;
            while (pg != null)
            {
                pathElements.Add(pg.Name);
                pg = pg.ParentGroup;
            }

            Path = string.Join("\\", pathElements.Reverse<string>());

            // A URL the Uri constructor rejects, such as a relative one, leaves Url null instead
            // of failing the whole entry.
            try
            {
                Url = entry.Strings.Exists("URL") ? new Uri(entry.Strings.Get("URL").ReadString()) : null;
            }
            catch (Exception)
            {
                Url = null;
            }
        }

        public PasswordEntry()
        {
        }

        [DataMember]
        public string ForegroundColor { get; set; }

        [DataMember]
        public char GroupingKey { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public DateTime ModificationTime { get; set; }

        [DataMember]
        public DateTime ExpirationTime { get; set; }

        [DataMember]
        public bool HasExpiration { get; set; }

        [DataMember]
        public Uri Url { get; set; }

        [IgnoreDataMember]
        public uint PasswordEntropy
        {
            get
            {
                if (!this.entropy.HasValue)
                {
                    // Estimation runs on the first read only; later reads reuse the cached value
                    // even if Password has changed since.
                    this.entropy = QualityEstimation.EstimatePasswordBits(this.Password.ToCharArray());
                }

                return this.entropy.Value;
            }
        }

        [IgnoreDataMember]
        public string PasswordStrength
        {
            get
            {
                if (!this.entropy.HasValue)
                {
                    this.entropy = QualityEstimation.EstimatePasswordBits(this.Password.ToCharArray());
                }

                // Bands on the cached bits: up to 64 is Very weak, 65–80 Weak, 81–112 Moderate,
                // 113–128 Strong, and above 128 Very strong; e.g. 90 bits gives Moderate.
                if (entropy <= 64) { return "Very weak"; }
                if (entropy > 64 && entropy <= 80) { return "Weak"; }
                if (entropy > 80 && entropy <= 112) { return "Moderate"; }
                if (entropy > 112 && entropy <= 128) { return "Strong"; }
                if (entropy > 128) { return "Very strong"; }
                
                return string.Empty;
            }
        }

        [IgnoreDataMember]
        public double PasswordEntropyPercent
        {
            get
            {
                if (!this.entropy.HasValue)
                {
                    this.entropy = QualityEstimation.EstimatePasswordBits(this.Password.ToCharArray());
                }

                // Scales against 128 bits and caps at 1.0, e.g. 96 bits gives 0.75 and 200 bits
                // gives 1.0.
                return Math.Min(this.entropy.Value / 128.0, 1.0);
            }
        }

        [DataMember]
        public string Path
        {
            get;
            set;
        }
    }
}
