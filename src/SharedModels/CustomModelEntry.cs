/*
 * A plain pair of a name and an integer value, with no behavior.
 */
namespace galsaRen.Models
{
    public class CustomModelEntry
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
