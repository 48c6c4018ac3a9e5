/*
 * Checks three guards of Release on their own, without the service: field validation in
 * SignedBytes, path checking in SafePath, and replacing a file with AtomicWrite.
 */
using System;
using System.IO;
using Xunit;

namespace GarreLin.Tests
{
    public sealed class ReleaseTests
    {
        static readonly string Hash = new string('A', 64);

        /// <summary>
        /// Each row breaks one field: build 0, a name with a slash, zero bytes, bytes of 2^32 + 1,
        /// and a lowercase letter in either hash.
        /// </summary>
        [Theory]
        [InlineData(0, "Build", 1, "", "")]
        [InlineData(1, "Build/1", 1, "", "")]
        [InlineData(1, "Build", 0, "", "")]
        [InlineData(1, "Build", 4294967297, "", "")]
        [InlineData(1, "Build", 1, "a", "")]
        [InlineData(1, "Build", 1, "", "a")]
        public void SignedBytesRefusesEachBrokenField(long build, string name, long bytes, string archiveHash, string gameHash)
        {
            // Each hash keeps 64 characters: with "a" it becomes 63 copies of A followed by "a",
            // so only that letter's case makes the value invalid.
            Release release = new Release { build = build, name = name, bytes = bytes, archiveHash = Hash.Substring(archiveHash.Length) + archiveHash, gameHash = Hash.Substring(gameHash.Length) + gameHash };
            Assert.Equal("Invalid update record.", Assert.Throws<InvalidDataException>(() => release.SignedBytes()).Message);
        }

        [Theory]
        [InlineData("")]
        [InlineData("Data\\tide.dat")]
        [InlineData("C:tide.dat")]
        [InlineData("/etc/passwd")]
        [InlineData("./tide.dat")]
        [InlineData("../tide.dat")]
        [InlineData("Data /tide.dat")]
        [InlineData("Data./tide.dat")]
        [InlineData("tide\0.dat")]
        public void SafePathRefusesPathsThatAreNotPlainRelativeNames(string relative)
        {
            Assert.Equal("Invalid update path.", Assert.Throws<InvalidDataException>(() => Release.SafePath(Service.Temp(), relative)).Message);
        }

        [Fact]
        public void AtomicWriteReplacesAnExistingFile()
        {
            string folder = Service.Temp(), path = Path.Combine(folder, "active.txt");
            File.WriteAllText(path, "1-old");
            Release.AtomicWrite(path, new byte[] { 50 });
            // Byte 50 reads back as the text "2", so the old "1-old" content is fully gone, and
            // Single shows that no temporary file is left in the folder.
            Assert.Equal("2", File.ReadAllText(path));
            Assert.Single(Directory.GetFiles(folder));
        }
    }
}
