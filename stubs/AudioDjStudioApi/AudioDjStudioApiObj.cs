// Stand-in for the Audio DJ Studio .NET library, which these machines cannot have. It holds only
// the members that FenvoLio.Core calls. The device part is plain: it reports one output device
// and plays nothing. Silence detection is real work on the file's samples, read through NAudio
// (WAV) and NLayer (MP3).
//
// SilenceDetectionOnFile(path, threshold, minimumLength, ...):
// - threshold: a sample is silent when its peak over the channels stays under this value on the
//   16-bit scale (0 to 32767).
// - minimumLength: milliseconds; a leading or trailing silence shorter than this is not cut.
// - start: where the leading silence ends, mix: where the trailing silence begins, duration:
//   the file's length, all in milliseconds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NLayer;

namespace AudioDjStudioApi
{
    public enum enumErrorCodes
    {
        NOERROR = 0,
        ERR_SOUND_SYSTEM_NOT_INITIALIZED = -1,
        ERR_INVALID_FILE = -2
    }

    public class AudioDjStudioApiObj : IDisposable
    {
        private bool initialized;

        public int GetOutputDevicesCount()
        {
            return 1;
        }

        public enumErrorCodes InitSoundSystem(int players, int outputDevice, int option1, int option2, int option3)
        {
            initialized = true;
            return enumErrorCodes.NOERROR;
        }

        public enumErrorCodes SilenceDetectionOnFile(string path, int threshold, int minimumLength, ref int start, ref int mix, ref int duration)
        {
            if (!initialized)
                return enumErrorCodes.ERR_SOUND_SYSTEM_NOT_INITIALIZED;
            float[] peaks;
            int sampleRate;
            try
            {
                peaks = ReadPeaks(path, out sampleRate);
            }
            catch (Exception)
            {
                return enumErrorCodes.ERR_INVALID_FILE;
            }
            int first = Array.FindIndex(peaks, p => p * 32768 >= threshold);
            int last = Array.FindLastIndex(peaks, p => p * 32768 >= threshold);
            duration = ToMs(peaks.Length, sampleRate);
            start = 0;
            mix = duration;
            if (first >= 0 && ToMs(first, sampleRate) >= minimumLength)
                start = ToMs(first, sampleRate);
            if (last >= 0 && duration - ToMs(last + 1, sampleRate) >= minimumLength)
                mix = ToMs(last + 1, sampleRate);
            return enumErrorCodes.NOERROR;
        }

        public string FromMsToFormattedTime(int ms, bool showHours, bool showMs)
        {
            // FenvoLio.Core asks for hours and milliseconds only.
            return TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss\.fff");
        }

        public void Dispose()
        {
            initialized = false;
        }

        private static int ToMs(long frames, int sampleRate)
        {
            return (int)(frames * 1000 / sampleRate);
        }

        /// <summary>
        /// The highest absolute sample over the channels, one value a frame.
        /// </summary>
        private static float[] ReadPeaks(string path, out int sampleRate)
        {
            var peaks = new List<float>();
            if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                using (var mp3 = new MpegFile(path))
                {
                    sampleRate = mp3.SampleRate;
                    float[] buffer = new float[4096 * mp3.Channels];
                    int count;
                    while ((count = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int frame = 0; frame + mp3.Channels <= count; frame += mp3.Channels)
                            peaks.Add(new ArraySegment<float>(buffer, frame, mp3.Channels).Max(s => Math.Abs(s)));
                    }
                }
                return peaks.ToArray();
            }
            using (var wav = new WaveFileReader(path))
            {
                sampleRate = wav.WaveFormat.SampleRate;
                float[] frame;
                while ((frame = wav.ReadNextSampleFrame()) != null)
                    peaks.Add(frame.Max(s => Math.Abs(s)));
            }
            return peaks.ToArray();
        }
    }
}
