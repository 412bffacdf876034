/*
 * Checks AudioServices.GetAudio against files written on the fly into a temp folder. The file
 * name's prefix gives the kind, and the next fields give the artist and title. Silence detection
 * gives start, mix and duration in milliseconds. Most tests make their WAV through WriteWav, and
 * every test disposes the AudioServices it creates. The last test feeds it a text file named as
 * audio to see what the times and strings hold then.
 */
using System;
using System.IO;
using NAudio.Wave;
using Xunit;

namespace FenvoLio.Core.Tests
{
    public class AudioServicesTests
    {
        /// <summary>
        /// Writes a mono 16-bit WAV: silence, a 440 Hz tone, silence, lengths in milliseconds.
        /// </summary>
        public static string WriteWav(string name, int silenceBefore = 300, int tone = 500, int silenceAfter = 400)
        {
            string folder = Path.Combine(Path.GetTempPath(), "fenvolio-tests");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
            {
                // At 8000 samples a second a millisecond is 8 samples, so with the defaults the
                // tone runs from sample 2400 to sample 6400 of 9600.
                int toneStart = silenceBefore * 8, toneEnd = (silenceBefore + tone) * 8;
                for (int i = 0; i < (silenceBefore + tone + silenceAfter) * 8; i++)
                {
                    // Amplitude 0.5 keeps the tone's peaks near half the 16-bit scale, while the
                    // silent parts are exact zeros.
                    float sample = i >= toneStart && i < toneEnd ? 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / 8000) : 0;
                    writer.WriteSample(sample);
                }
            }
            return path;
        }

        [Fact]
        public void GetAudio_MusicFile_GivesKindNamesAndCueTimes()
        {
            string path = WriteWav("M_Artist_Title.wav");
            using (var services = new AudioServices())
            {
                AudioType audio = services.GetAudio(path);
                Assert.Equal("MUSIC", audio.TypeCode);
                Assert.Equal("Artist", audio.Artist);
                Assert.Equal("Title", audio.Title);
                // The first tone sample is sin(2π·132) = 0, so the edges found can land a sample
                // off 300 and 300 + 500 = 800 ms, hence the ranges.
                Assert.InRange(audio.StartAsSec, 299, 301);
                Assert.InRange(audio.MixAsSec, 799, 801);
                // Duration is the whole file: 300 + 500 + 400 = 1200 ms, formatted as
                // 00:00:01.200.
                Assert.Equal(1200, audio.DurationAsSec);
                Assert.Equal("00:00:01.200", audio.Duration);
            }
        }

        [Theory]
        [InlineData("S_Customer_Spot.wav", "SPOTS", "Customer")]
        [InlineData("J_Vinheta_Jingle.wav", "JINGLES", "Vinheta")]
        [InlineData("R_Chamada_Rm.wav", "RMS", "Chamada")]
        public void GetAudio_OtherKinds_ArtistFollowsTypeCode(string name, string typeCode, string artist)
        {
            using (var services = new AudioServices())
            {
                AudioType audio = services.GetAudio(WriteWav(name));
                Assert.Equal(typeCode, audio.TypeCode);
                Assert.Equal(artist, audio.Artist);
                Assert.Equal(artist, typeCode == "SPOTS" ? audio.Customer : typeCode == "JINGLES" ? audio.JingleType : audio.RMType);
            }
        }

        [Fact]
        public void GetAudio_LongTitles_CutAt100ExceptMusic()
        {
            string title = new string('t', 120);
            using (var services = new AudioServices())
            {
                // Both titles are 120 characters long; only the jingle's comes back cut to 100.
                Assert.Equal(100, services.GetAudio(WriteWav("J_Tipo_" + title + ".wav")).Title.Length);
                Assert.Equal(120, services.GetAudio(WriteWav("M_Artista_" + title + ".wav")).Title.Length);
            }
        }

        [Fact]
        public void GetAudio_UnknownPrefix_LeavesTypeCodeAndArtistEmpty()
        {
            using (var services = new AudioServices())
            {
                AudioType audio = services.GetAudio(WriteWav("X_Something_Else.wav"));
                Assert.Equal("", audio.TypeCode);
                Assert.Equal("", audio.Artist);
                // An unknown prefix still gets silence detection, so start is the 300 ms of
                // leading silence.
                Assert.Equal(300, audio.StartAsSec);
            }
        }

        [Fact]
        public void GetAudio_ShortOrIncompleteNames_Throw()
        {
            using (var services = new AudioServices())
            {
                // A name with no underscore and one with only two fields fail with different
                // exceptions, and these asserts pin which.
                Assert.Throws<ArgumentOutOfRangeException>(() => services.GetAudio(WriteWav("M.wav")));
                Assert.Throws<IndexOutOfRangeException>(() => services.GetAudio(WriteWav("M_Artist.wav")));
            }
        }

        [Fact]
        public void GetAudio_NotAudio_LeavesTimesAtZeroAndStringsNull()
        {
            string path = Path.Combine(Path.GetTempPath(), "fenvolio-tests", "S_Cliente_Texto.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "not audio");
            using (var services = new AudioServices())
            {
                // Detection fails on a text file, so the times stay 0 and their formatted strings
                // null, yet the prefix still sets the kind.
                AudioType audio = services.GetAudio(path);
                Assert.Equal("SPOTS", audio.TypeCode);
                Assert.Equal(0, audio.StartAsSec);
                Assert.Equal(0, audio.DurationAsSec);
                Assert.Null(audio.Start);
                Assert.Null(audio.Duration);
            }
        }
    }
}
