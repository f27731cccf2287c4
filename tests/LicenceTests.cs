/*
 * Checks the evaluation and licence state that Licence keeps in a folder. First use writes
 * FirstUse.txt and starts an unlicensed evaluation limited to 1000 records. A first-use time 31
 * days back, or one day ahead, counts as elapsed. A licence zip whose signature doesn't verify is
 * still unpacked into the folder but leaves the licence unlicensed.
 */
using System.IO.Compression;
using Seldanix.GISquirrel.Pro.Db;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    public sealed class LicenceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID folder and
        /// never sees another test's FirstUse.txt.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}");

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                // The delete is recursive because the licence writes files into the folder.
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void FirstUse_StartsAnUnlicensedEvaluation_WithARecordLimit()
        {
            Licence licence = new(_folder);

            Assert.False(licence.IsLicensed);
            Assert.False(licence.EvaluationTimeElapsed);
            Assert.True(File.Exists(Path.Combine(_folder, "FirstUse.txt")));
            Assert.Equal(1000, licence.EvaluationLimitRecords);
        }

        [Theory]
        [InlineData(-31)]
        [InlineData(1)]
        public void FirstUseOlderThanThePeriodOrInTheFuture_HasElapsed(int days)
        {
            Directory.CreateDirectory(_folder);
            // The round-trip ("o") format keeps the offset, so the stored time parses back
            // exactly.
            File.WriteAllText(Path.Combine(_folder, "FirstUse.txt"), DateTimeOffset.Now.AddDays(days).ToString("o"));

            Assert.True(new Licence(_folder).EvaluationTimeElapsed);
        }

        [Fact]
        public void LicenceThatDoesNotVerify_StaysUnlicensed()
        {
            Directory.CreateDirectory(_folder);
            string zipPath = Path.Combine(_folder, "licence.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (StreamWriter writer = new(zip.CreateEntry("Licence.xml").Open()))
            {
                writer.Write($"<Licence><LicenceNumber>{Guid.NewGuid()}</LicenceNumber><Licensee>Ann</Licensee><Seats>5</Seats>"
                    + $"<ExpirationDate>{DateTimeOffset.Now.AddYears(1):o}</ExpirationDate><Signature>{Convert.ToBase64String(new byte[256])}</Signature></Licence>");
            }
            Licence licence = new(_folder);
            // This stays null until the event fires, so Assert.False below proves the event fired
            // with false rather than not at all.
            bool? changedTo = null;
            licence.LicenceStateChanged += isLicensed => changedTo = isLicensed;

            Assert.False(licence.SaveLicenceFiles(zipPath));
            // The Licence.xml entry is extracted even though verification fails.
            Assert.True(File.Exists(Path.Combine(_folder, "Licence.xml")));
            Assert.False(licence.IsLicensed);
            Assert.False(changedTo);
            Assert.Equal(Guid.Empty, licence.LicenceNumber);
        }
    }
}
