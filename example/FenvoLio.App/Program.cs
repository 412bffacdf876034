// A short example of the program that loads FenvoLio.Core: it classifies and measures the audio
// files given as arguments, prints them, and imports them into the catalogue.
using System;
using System.Collections.Generic;
using FenvoLio.Core;

namespace FenvoLio.App
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var list = new List<AudioType>();
            using (var services = new AudioServices())
            {
                foreach (string file in args)
                {
                    AudioType audio = services.GetAudio(file);
                    Console.WriteLine("{0} | {1} | {2} | início {3} | mix {4} | duração {5}", audio.Type, audio.Artist, audio.Title, audio.Start, audio.Mix, audio.Duration);
                    list.Add(audio);
                }
            }
            Persistence.UpdateDatabase(list);
            Console.WriteLine("{0} arquivo(s) importado(s).", list.Count);
        }
    }
}
