/*
 * Tests the read-only lookups of Persistence against a DigitalRM database recreated before each
 * test: the connection check, the active-name lists, the audio folders and the spot URLs.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace FenvoLio.Core.Tests
{
    public class LookupTests
    {
        public LookupTests()
        {
            StandIn.Create("DigitalRM", "DigitalRM.sql");
        }

        [Fact]
        public void TestaDBConfig_TrueForTheServer_ThrowsWhereNothingListens()
        {
            Assert.True(Persistence.TestaDBConfig(StandIn.ConnectionString));
            // Port 1 has no listener, and the three-second timeout keeps this failure quick; a
            // missing catalogue instead surfaces as a SqlException from the server.
            var nowhere = new SqlConnectionStringBuilder(StandIn.ConnectionString) { DataSource = "127.0.0.1,1", ConnectTimeout = 3 };
            Assert.ThrowsAny<Exception>(() => Persistence.TestaDBConfig(nowhere.ConnectionString));
            var missing = new SqlConnectionStringBuilder(StandIn.ConnectionString) { InitialCatalog = "Inexistente", ConnectRetryCount = 0 };
            Assert.Contains("Cannot open database", Assert.Throws<SqlException>(() => Persistence.TestaDBConfig(missing.ConnectionString)).Message);
        }

        [Fact]
        public void Lookups_GiveActiveRowsByNameTrimmed()
        {
            foreach (string table in new[] { "CATEGORIES", "Languages", "TypeOfBusiness", "Voices" })
            {
                // Each table gets an active name with a trailing space, an inactive one, and an
                // active name with a leading space, taking ids 1 to 3 in that order.
                StandIn.Sql("DigitalRM", "INSERT INTO " + table + " (NAME, ACTIV) VALUES (@p0, 1), (@p1, 0), (@p2, 1)", "Zeta ", "Inativo", " Alfa");
            }
            // Inactive rows drop out and names come back trimmed and sorted; voices give ids, with
            // 3 before 1 because " Alfa" sorts first.
            Assert.Equal(new[] { "Alfa", "Zeta" }, Persistence.GetCategories().Select(c => c.Name));
            Assert.Equal(new[] { "Alfa", "Zeta" }, Persistence.GetLanguage().Select(c => c.Name));
            Assert.Equal(new[] { "Alfa", "Zeta" }, Persistence.GetTypeOfBusiness().Select(c => c.Name));
            Assert.Equal(new[] { 3, 1 }, Persistence.GetVoices().Select(c => c.Id));
        }

        [Fact]
        public void GetAudioFolder_EmptyTakesDigitalRM_ElseTheGivenConnection()
        {
            StandIn.Sql("DigitalRM", "INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES (@p0, 1, 2, 3, 4)", "/audio ");
            StandIn.Create("Outro", "DigitalRM.sql");
            StandIn.Sql("Outro", "INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES (@p0, 0, 0, 0, 0)", "/outro");

            // An empty connection string falls back to DigitalRM; the path is trimmed and the four
            // columns map to Music, Jingles, Spots and RMs.
            var folder = Persistence.GetAudioFolder("").Single();
            Assert.Equal("/audio", folder.Path);
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { folder.Music, folder.Jingles, folder.Spots, folder.RMs });
            var other = new SqlConnectionStringBuilder(StandIn.ConnectionString) { InitialCatalog = "Outro" };
            Assert.Equal("/outro", Persistence.GetAudioFolder(other.ConnectionString).Single().Path);
        }

        [Fact]
        public void GetUrlFromSpots_DistinctTrimmedWithoutNull()
        {
            StandIn.Sql("DigitalRM", "INSERT INTO SPOTS (Name, Url) VALUES ('a', @p0), ('b', @p0), ('c', NULL), ('d', @p1)", "http://b ", "http://a");
            Assert.Equal(new[] { "http://a", "http://b" }, Persistence.GetUrlFromSpots());
        }
    }
}
