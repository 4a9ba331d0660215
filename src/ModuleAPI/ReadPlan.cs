/*
 * Base read plan that carries only a weight, which is 100 unless a subclass passes another value.
 */
namespace LanmeBex
{
    public class ReadPlan
    {
        protected const int DEFAULT_WEIGHT = 100;

        internal int Weight;

        protected ReadPlan() : this(DEFAULT_WEIGHT) { }
        protected ReadPlan(int weight)
        {
            this.Weight = weight;
        }
    }
}
