/*
 * Tests that items flagged Publicar are also written to each listed station's on-air database, and
 * that the cue update reaches station voice inserts. Setup reuses the ImportTests constructor for
 * DigitalRM, then builds Radio1 from the on-air schema.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace FenvoLio.Core.Tests
{
    /// <summary>
    /// Publishing to the stations' on-air databases: RadioStations lists Radio1, whose database
    /// exists, and Radio2, whose database does not.
    /// </summary>
    public class PublishTests
    {
        public PublishTests()
        {
            // Radio1 is listed with a trailing space, so the rows landing in Radio1 show the name
            // is trimmed. Radio2 has no database, yet the updates still complete.
            new ImportTests();
            StandIn.Create("Radio1", "OnAir.sql");
            StandIn.Sql("DigitalRM", "INSERT INTO RadioStations (DB) VALUES (@p0), (@p1)", "Radio1 ", "Radio2");
        }

        private static AudioType Published(string name)
        {
            AudioType audio = ImportTests.Audio(name);
            audio.Publicar = true;
            // Only the date part reaches the Sponsors table; the time of day is dropped.
            audio.DataInicio = new DateTime(2026, 3, 1, 10, 30, 0);
            audio.DataFim = new DateTime(2026, 4, 30);
            return audio;
        }

        [Fact]
        public void UpdateDatabase_PublishedSpot_LandsOnceInTheExistingStation()
        {
            Persistence.UpdateDatabase(new List<AudioType> { Published("S_Cliente_Spot.wav") });
            // Importing the same spot twice leaves one catalogue row and one Sponsors row.
            Persistence.UpdateDatabase(new List<AudioType> { Published("S_Cliente_Spot.wav") });

            Assert.Equal(1L, Convert.ToInt64(StandIn.Sql("Radio1", "SELECT COUNT(*) FROM Sponsors")));
            Assert.Equal("1|2026-03-01|2026-04-30", StandIn.Sql("Radio1", "SELECT SpotId || '|' || STARTINGDATE || '|' || ENDINGDATE FROM Sponsors"));
            Assert.Equal(1L, Convert.ToInt64(StandIn.Sql("DigitalRM", "SELECT COUNT(*) FROM SPOTS")));
        }

        [Fact]
        public void UpdateDatabase_PublishedJingleAndRM_LandInTheirTables()
        {
            Persistence.UpdateDatabase(new List<AudioType> { Published("J_Vinheta_Abertura.wav"), Published("R_Chamada_Manha.wav") });

            Assert.Equal(1L, Convert.ToInt64(StandIn.Sql("Radio1", "SELECT JingleId FROM JinglesOnAir")));
            Assert.Equal(1L, Convert.ToInt64(StandIn.Sql("Radio1", "SELECT RmId FROM RmsOnAir")));
        }

        [Fact]
        public void UpdateAudio_FileInNoCatalogueTable_UpdatesTheVoiceInsert()
        {
            StandIn.Sql("Radio1", "INSERT INTO VOICEINSERTS (FILENAME, START, FINISH) VALUES (@p0, 0, 0)", "Locutor.wav");
            // The catalogue name {0} makes this a template filled with each station's database
            // name, here reaching Radio1.
            var onAir = new SqlConnectionStringBuilder(StandIn.ConnectionString) { InitialCatalog = "{0}" };

            // The file is in no catalogue table, so the update falls to VOICEINSERTS; START takes
            // 150 and FINISH takes the duration, 1000.
            Persistence.UpdateAudio(new AudioType(150, 900, "/gravacoes/Locutor.wav") { DurationAsSec = 1000 }, StandIn.ConnectionString, onAir.ConnectionString);

            Assert.Equal("150|1000", StandIn.Sql("Radio1", "SELECT START || '|' || FINISH FROM VOICEINSERTS"));
        }
    }
}
