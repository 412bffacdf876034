/*
 * Plain data holder pairing an Id and Path with integer fields named for music, jingles, spots and
 * RMs.
 */
namespace FenvoLio.Core.Model
{
    public class AudioFolder
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public int Music { get; set; }
        public int Jingles { get; set; }
        public int Spots { get; set; }
        public int RMs { get; set; }
    }
}
