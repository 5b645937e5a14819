/*
 * Describes a range of doubles whose ends are each open or closed, tests values against it and
 * formats it in bracket notation.
 */
namespace DFN3DModel
{
    public class DoubleInterval
    {
        public double Max { get; private set; } = 1;
        public DoubleInterval(double min, double max,
                        bool is_min_closed, bool is_max_closed)
        {
            Min = min; Max = max;
            IsMinClosed = is_min_closed;
            IsMaxClosed = is_max_closed;
        }

        public double Min { get; private set; }
        public bool IsMinClosed { get; private set; }
        public bool IsMaxClosed { get; private set; }

        /// <summary>
        /// With Min 0 open and Max 1 closed, the interval is (0, 1]: 0 fails the test and 1 passes.
        /// </summary>
        public bool IsInInterval(double d)
        {
            var c1 = IsMinClosed ? d >= Min : d > Min;
            var c2 = IsMaxClosed ? d <= Max : d < Max;
            return c1 && c2;
        }

        public string IntervalInfo()
        {
            return (IsMinClosed ? "[" : "(") + Min.ToString() + ", " + Max.ToString() + (IsMaxClosed ? "]" : ")");
        }
    }
}
