/*
 * Holds one row of a grouped count, pairing a group value with its count.
 */
namespace GALLANIX.Util.CommcellEntityCache
{
    public class AggregationCount
    {
        public string groupBy { get; set; }

        public int count { get; set; }
    }
}
