/*
 * Holds one audio item's metadata. Its timings, kind fields and file path are filled by its
 * constructor and by AudioServices.GetAudio. Members marked Browsable(false) are hidden from
 * components that honour BrowsableAttribute, such as property grids, which leaves the readable
 * text fields visible. Artist is derived from TypeCode, so TypeCode must be set before Artist
 * returns anything.
 */
using System;
using System.ComponentModel;

namespace FenvoLio.Core
{
    public class AudioType
    {
        /// <summary>
        /// Backing fields for the AsSec properties; the constructor seeds _start and _mix from its
        /// arguments and always zeroes _duration.
        /// </summary>
        int _start;
        int _mix;
        int _duration;
        string _fileName;
        string _artist;

        [Browsable(false)]
        public int Id { get; set; }
        [Browsable(false)]
        public int StartAsSec { get { return _start; } set { _start = value; } }
        [Browsable(false)]
        public int MixAsSec { get { return _mix; } set { _mix = value; } }
        [Browsable(false)]
        public int DurationAsSec { get { return _duration; } set { _duration = value; } }
        [Browsable(false)]
        public string TypeCode { get; set; }
        [Browsable(false)]
        public string Customer { get; set; }
        [Browsable(false)]
        public string JingleType { get; set; }
        [Browsable(false)]
        public string RMType { get; set; }

        /// <summary>
        /// The setter stores only the music artist, while the getter returns whichever field
        /// matches TypeCode. Example: with TypeCode SPOTS and Customer set, Artist returns Customer
        /// even after Artist was assigned. A null or unmatched TypeCode yields an empty string.
        /// </summary>
        public string Artist
        {
            get
            {
                string artist = "";
                // The case labels compile only because the AudioTypes members are string
                // constants.
                switch (TypeCode)
                {
                    case AudioTypes.MUSIC:
                        artist = _artist;
                        break;
                    case AudioTypes.SPOTS:
                        artist = Customer;
                        break;
                    case AudioTypes.JINGLES:
                        artist = JingleType;
                        break;
                    case AudioTypes.RMS:
                        artist = RMType;
                        break;
                }
                return artist;
            }
            set
            {
                _artist = value;
            }
        }

        public string Title { get; set; }
        public string Duration { get; set; }
        public string Start { get; set; }
        public string Mix { get; set; }

        public string Type { get; set; }
        public string Genero { get; set; }
        public string Idioma { get; set; }
        public string TipoProduto { get; set; }
        public string TipoVoz { get; set; }
        [Browsable(false)]
        public int GeneroId { get; set; }
        [Browsable(false)]
        public int IdiomaId { get; set; }
        [Browsable(false)]
        public int TipoProdutoId { get; set; }
        [Browsable(false)]
        public int TipoVozId { get; set; }
        [Browsable(false)]
        public string Url { get; set; }
        [Browsable(false)]
        public int PastaId { get; set; }
        public string Bpm { get; set; }
        [Browsable(false)]
        public DateTime DataFim { get; set; }
        [Browsable(false)]
        public DateTime DataInicio { get; set; }
        [Browsable(false)]
        public bool Publicar { get; set; }
        /// <summary>
        /// Read-only, fixed by the constructor to the path it was given.
        /// </summary>
        public string FileName { get {return _fileName; }}
        [Browsable(false)]
        public string Pasta { get; set; }

        /// <summary>
        /// Duration always starts at zero.
        /// </summary>
        public AudioType(int start, int mix, string fileName)
        {
            _start = start;
            _mix = mix;
            _duration = 0;
            _fileName = fileName;
        }
    }
}
