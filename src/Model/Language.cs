/*
 * Plain data holder for an Id, a Name and an integer Activ value.
 */
namespace FenvoLio.Core.Model
{
    public class Language
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Activ { get; set; }
    }
}
