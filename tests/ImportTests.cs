/*
 * Tests the import path from WAV file to catalogue rows and copied files, and the later cue-time
 * update, against a freshly made DigitalRM database. Each test builds AudioType items through
 * Audio, which writes a sample WAV and reads it back. It then passes them to
 * Persistence.UpdateDatabase or UpdateAudio and checks the result with scalar queries through
 * Value. The file-name prefix picks the table: M_ music, S_ spots, J_ jingles, R_ RMs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FenvoLio.Core.Tests
{
    /// <summary>
    /// Import and cue-time update, with the settings of FenvoLio.App.exe.config (example/FenvoLio.App)
    /// beside FenvoLio.Core.dll: folders 1 to 4 under audio/, defaults of 1.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test. Every test therefore starts with a recreated
        /// database and four HD rows whose ids follow insert order, so spots get PathId 3 and
        /// jingles 2. The audio folder is removed, so file checks see only what that test copied.
        /// </summary>
        public ImportTests()
        {
            StandIn.Create("DigitalRM", "DigitalRM.sql");
            foreach (string folder in new[] { "music", "jingles", "spots", "rms" })
                StandIn.Sql("DigitalRM", "INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES (@p0, 0, 0, 0, 0)", "audio/" + folder);
            if (Directory.Exists("audio"))
                Directory.Delete("audio", true);
        }

        /// <summary>
        /// Public so PublishTests can build items the same way; the generated file gives the cue
        /// values 300, 800 and 1200 seen in the assertions.
        /// </summary>
        public static AudioType Audio(string name)
        {
            using (var services = new AudioServices())
                return services.GetAudio(AudioServicesTests.WriteWav(name));
        }

        private static object Value(string sql, params object[] values)
        {
            return StandIn.Sql("DigitalRM", sql, values);
        }

        [Fact]
        public void GetConfig_GivesTheValue_NullWhenAbsent()
        {
            Assert.Equal("1|audio/music", Persistence.GetConfig("MusicFolder"));
            Assert.Null(Persistence.GetConfig("NaoExiste"));
        }

        [Fact]
        public void UpdateDatabase_OneOfEachKind_WritesRowsAndCopiesFiles()
        {
            Persistence.UpdateDatabase(new List<AudioType> { Audio("M_Artista_Musica.wav"), Audio("S_Cliente_Spot.wav"), Audio("J_Vinheta_Abertura.wav"), Audio("R_Chamada_Manha.wav") });

            // A music name splits into artist and title after the prefix, and its copy is renamed
            // to "Artist - Title". Spots, jingles and RMs keep the name without the prefix.
            // Jingles and RMs take their type from the part before the underscore and their name
            // from the part after.
            Assert.Equal("Artista", Value("SELECT a.NAME FROM MUSICTRACKS m JOIN ARTISTS a ON a.ID = m.ArtistID WHERE m.Title = @p0", "Musica"));
            Assert.Equal("300|800|1200|1|1|1", Value("SELECT Start || '|' || Mix || '|' || Finish || '|' || PathId || '|' || LanguageID || '|' || CategoryId FROM MUSICTRACKS"));
            Assert.Equal("Cliente|Cliente_Spot.wav|300|800|1200|3|1", Value("SELECT c.NAME || '|' || s.FileName || '|' || s.Start || '|' || s.Mix || '|' || s.Finish || '|' || s.PathID || '|' || s.TypeOfBusinessID FROM SPOTS s JOIN Customers c ON c.ID = s.CustomerID"));
            Assert.Equal("Vinheta|Vinheta_Abertura.wav|Abertura|300|2", Value("SELECT t.NAME || '|' || j.FileName || '|' || j.Name || '|' || j.Start || '|' || j.PathID FROM JINGLES j JOIN TypeOfJingle t ON t.ID = j.TypeID"));
            Assert.Equal("Chamada|Chamada_Manha.wav|Manha|1200|4", Value("SELECT t.NAME || '|' || r.FileName || '|' || r.Name || '|' || r.Finish || '|' || r.PathID FROM RMs r JOIN TypeOfRM t ON t.ID = r.TypeID"));
            Assert.True(File.Exists("audio/music/Artista - Musica.wav"));
            Assert.True(File.Exists("audio/spots/Cliente_Spot.wav"));
            Assert.True(File.Exists("audio/jingles/Vinheta_Abertura.wav"));
            Assert.True(File.Exists("audio/rms/Chamada_Manha.wav"));
        }

        [Fact]
        public void UpdateDatabase_SameTitleAgain_UpdatesTheRowOfThatArtistAndKeepsTheFile()
        {
            // The first import creates artist 1 and customer 1; overwriting the copy afterwards
            // shows whether a second import copies again.
            Persistence.UpdateDatabase(new List<AudioType> { Audio("M_Artista_Musica.wav"), Audio("S_Cliente_Spot.wav") });
            File.WriteAllText("audio/music/Artista - Musica.wav", "primeira");
            AudioType music = Audio("M_Artista_Musica.wav"), spot = Audio("S_Cliente_Spot.wav");
            music.IdiomaId = 7;
            spot.TipoProdutoId = 5;
            Persistence.UpdateDatabase(new List<AudioType> { music, spot, Audio("M_Outro_Musica.wav"), Audio("S_Outro_Spot.wav") });

            // A matching artist and title updates row 1 in place with language 7, while the new
            // artist gets row 2 with the default language 1; spots behave the same per customer.
            Assert.Equal("1|7,2|1", Value("SELECT GROUP_CONCAT(ArtistID || '|' || LanguageID) FROM (SELECT * FROM MUSICTRACKS ORDER BY ID)"));
            Assert.Equal("1|5,2|1", Value("SELECT GROUP_CONCAT(CustomerID || '|' || TypeOfBusinessID) FROM (SELECT * FROM SPOTS ORDER BY ID)"));
            Assert.Equal("primeira", File.ReadAllText("audio/music/Artista - Musica.wav"));

            // UpdateAudio matches the "Artist - Title" file name whatever its folder, so only row
            // 2 gets Start 10.
            Persistence.UpdateAudio(new AudioType(10, 20, "/outro/lugar/Outro - Musica.wav"));
            Assert.Equal("300,10", Value("SELECT GROUP_CONCAT(Start) FROM (SELECT * FROM MUSICTRACKS ORDER BY ID)"));
        }

        [Fact]
        public void UpdateDatabase_ItemFolder_OverridesTheSetting()
        {
            StandIn.Sql("DigitalRM", "INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES (@p0, 0, 0, 0, 0)", "audio/outra");
            AudioType jingle = Audio("J_Vinheta_Abertura.wav");
            // The item's own folder and id replace the configured folder; id 5 is the HD row just
            // inserted as the fifth.
            jingle.Pasta = "audio/outra";
            jingle.PastaId = 5;
            Persistence.UpdateDatabase(new List<AudioType> { jingle });

            Assert.Equal(5L, Convert.ToInt64(Value("SELECT PathID FROM JINGLES")));
            Assert.True(File.Exists("audio/outra/Vinheta_Abertura.wav"));
        }

        [Fact]
        public void UpdateDatabase_FolderIdNotInHD_ThrowsAndRollsTheItemBack()
        {
            AudioType spot = Audio("S_Cliente_Spot.wav");
            spot.Pasta = "audio/outra";
            spot.PastaId = 99;
            // Folder id 99 has no HD row. The RM ahead of the spot stays written while the spot
            // and its new customer are undone, so each item is rolled back on its own.
            Assert.Throws<ArgumentException>(() => Persistence.UpdateDatabase(new List<AudioType> { Audio("R_Chamada_Manha.wav"), spot }));

            Assert.Equal(1L, Convert.ToInt64(Value("SELECT COUNT(*) FROM RMs")));
            Assert.Equal(0L, Convert.ToInt64(Value("SELECT COUNT(*) FROM SPOTS")));
            Assert.Equal(0L, Convert.ToInt64(Value("SELECT COUNT(*) FROM Customers")));
        }

        [Fact]
        public void UpdateAudio_FindsJingleByFileAndMusicByArtistTitle_UnknownWritesNothing()
        {
            Persistence.UpdateDatabase(new List<AudioType> { Audio("M_Artista_Musica.wav"), Audio("J_Vinheta_Abertura.wav") });
            // A file found in no table changes nothing.
            Persistence.UpdateAudio(new AudioType(10, 20, "/outro/lugar/Desconhecido.wav"));
            Assert.Equal("300|300", Value("SELECT j.Start || '|' || m.Start FROM JINGLES j, MUSICTRACKS m"));

            // The constructor arguments become Start and Mix, and DurationAsSec becomes Finish.
            Persistence.UpdateAudio(new AudioType(10, 20, "/outro/lugar/Vinheta_Abertura.wav") { DurationAsSec = 30 });
            Persistence.UpdateAudio(new AudioType(10, 20, "/outro/lugar/Artista - Musica.wav") { DurationAsSec = 30 });
            Assert.Equal("10|20|30", Value("SELECT Start || '|' || Mix || '|' || Finish FROM JINGLES"));
            Assert.Equal("10|20|30", Value("SELECT Start || '|' || Mix || '|' || Finish FROM MUSICTRACKS"));
        }
    }
}
