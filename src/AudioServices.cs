/*
 * Wraps one AudioDjStudioApiObj sound engine and uses it to build an AudioType from an audio file.
 * The constructor refuses to run without an output device, and only after that check does it
 * initialise the sound system. GetAudio reads optional silence settings from app config, sorts the
 * file by its name prefix, and splits underscore-separated fields into metadata. It then asks the
 * engine for silence-based start, mix and duration values. Every GetAudio call shares the same
 * engine, and Dispose releases it once.
 */
using System;
using System.Linq;
using AudioDjStudioApi;
using NLog;
using System.IO;
using System.Configuration;

namespace FenvoLio.Core
{
    public class AudioServices : IDisposable
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Owned engine instance, created in the constructor and released by Dispose; GetAudio
        /// relies on it for silence detection and time formatting.
        /// </summary>
        private AudioDjStudioApiObj m_audioDjStudio;
        /// <summary>
        /// Guards Dispose so the engine is released at most once, however many times Dispose is
        /// called.
        /// </summary>
        bool disposed = false;
        public AudioServices()
        {
            m_audioDjStudio = new AudioDjStudioApiObj();
            int count = m_audioDjStudio.GetOutputDevicesCount();
            // With no output device the engine is disposed before throwing, because the caller
            // never receives this object and so cannot dispose it.
            if (count == 0)
            {
                var e = $"No output device detected and/or connected: the program will now close. If you are running under Windows Vista or higher, jack-sensing could disable an existing sound card if no speaker is physically connected so, if you are sure that a sound card is installed, try to plug a couple of speakers into the sound card before launching again this program.";
                logger.Error(e);
                m_audioDjStudio.Dispose();
                throw new Exception(e);
            }
            m_audioDjStudio.InitSoundSystem(1, 0, 0, 0, 0);
        }

        /// <summary>
        /// disposing is true when called from Dispose(); a false call only marks the object
        /// disposed without touching the engine.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (m_audioDjStudio != null)
                    m_audioDjStudio.Dispose();
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public AudioType GetAudio(string file)
        {
            var iSilenceThreshold = 1000;
            var iMinSilenceLength = 1000;
            // Both settings are optional and default to 1000. ThresholdIn feeds the silence
            // threshold and ThresholdOut the minimum silence length. A non-numeric value throws
            // here, before the try, so it is not logged by this method.
            if(System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("ThresholdIn"))
            {
                iSilenceThreshold = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ThresholdIn"]);
            }
            if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("ThresholdOut"))
            {
                iMinSilenceLength = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ThresholdOut"]);
            }
            // Built before parsing so the file path is kept, and so the timings stay at zero if
            // silence detection does not succeed.
            var audio = new AudioType(0, 0, file);
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                logger.Info($"Processando arquivo {fileName}.");
                // The two-character prefix picks the kind. Example: M_Artist_Song gives columns M,
                // Artist, Song, and parts after the third are ignored. A name shorter than two
                // characters throws here, and fewer than three parts throws at columns[2]; both
                // are logged and rethrown below.
                var folder = fileName.Substring(0, 2);
                string[] columns = fileName.Split('_');
                switch(folder)
                {
                    case "M_":
                        audio.Type = "MÚSICA";
                        audio.TypeCode = AudioTypes.MUSIC;
                        audio.Artist = columns[1];
                        audio.Title = columns[2];
                        break;
                    case "S_":
                        audio.Type = "SPOT";
                        audio.TypeCode = AudioTypes.SPOTS;
                        audio.Customer = columns[1];
                        // Spot, jingle and RM titles are cut to 100 characters through GetName,
                        // while music titles are kept whole.
                        audio.Title = GetName(columns[2], 100);
                        break;
                    case "J_":
                        audio.Type = "JINGLE";
                        audio.TypeCode = AudioTypes.JINGLES;
                        audio.JingleType = columns[1];
                        audio.Title = GetName(columns[2], 100);
                        break;
                    case "R_":
                        audio.Type = "RM";
                        audio.TypeCode = AudioTypes.RMS;
                        audio.RMType = columns[1];
                        audio.Title = GetName(columns[2], 100);
                        break;
                    default:
                        audio.Type = "desconhecido ou acionado pelo serviço.";
                        // An empty TypeCode makes AudioType.Artist return an empty string; unknown
                        // names are not rejected and still go through silence detection.
                        audio.TypeCode = "";
                        break;
                }
                int start = 0;
                int mix = 0;
                int duration = 0;

                if(m_audioDjStudio == null)
                {
                    var e = "Objeto m_audioDjStudio não foi criado.";
                    logger.Info(e);
                    throw new Exception(e);
                }
                enumErrorCodes result = m_audioDjStudio.SilenceDetectionOnFile(file, iSilenceThreshold, iMinSilenceLength, ref start, ref mix, ref duration);
                // Any non-zero code leaves the numeric timings at zero and the formatted strings
                // unset, with no exception raised.
                if (result == 0)
                {
                    // The engine's raw values are stored unchanged, then formatted as text by the
                    // engine itself.
                    audio.StartAsSec = start;
                    audio.MixAsSec = mix;
                    audio.DurationAsSec = duration;

                    audio.Start = m_audioDjStudio.FromMsToFormattedTime(start, true, true);
                    audio.Mix = m_audioDjStudio.FromMsToFormattedTime(mix, true, true);
                    audio.Duration = m_audioDjStudio.FromMsToFormattedTime(duration, true, true);
                }
            }
            catch(Exception e)
            {
                logger.Error(e);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }

            return audio;
        }

        /// <summary>
        /// Returns name unchanged when it has at most max characters, otherwise its first max
        /// characters; a null name throws.
        /// </summary>
        private string GetName(string name, int max = 100)
        {
            if (name.Length <= max)
                return name;
            return name.Substring(0, max);
        }
    }
}
