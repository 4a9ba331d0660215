/*
 * Read plan for one protocol over a set of antennas, defaulting to GEN2 and weight 100.
 */
namespace LanmeBex
{
    public class SimpleReadPlan : ReadPlan
    {
        private int[] _antennas;
        private TagProtocol _protocol;

        public int[] Antennas
        {
            get
            {
                // Cloning here and in the constructors keeps callers from changing the stored
                // antenna list.
                return (int[])(_antennas.Clone());
            }
        }

        public TagProtocol Protocol
        {
            get
            {
                return _protocol;
            }
        }

        /// <summary>
        /// Delegates to the two-argument constructor, which keeps the default weight.
        /// </summary>
        public SimpleReadPlan(int[] antennas) : this(TagProtocol.GEN2, antennas) { }

        public SimpleReadPlan(TagProtocol protocol, int[] antennas)
        {
            _protocol = protocol;
            _antennas = (int[])antennas.Clone();
        }

        public SimpleReadPlan(TagProtocol protocol, int[] antennas, int weight) : base(weight)
        {
            _protocol = protocol;
            _antennas = (int[])antennas.Clone();
        }
    }
}
