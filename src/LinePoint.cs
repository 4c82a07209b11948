/*
 * A mutable two-dimensional point with double X and Y coordinates.
 */
namespace ChipStudio
{
    public class LinePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
