/*
 * ThreePoints is 0, TwoPoints is 1, and Off is set to 3, so 2 has no name.
 */
namespace galsaRen.Models
{
    public enum Measure
    {
        ThreePoints,
        TwoPoints,
        Off = 3
    }
}
