/*
 * Plain data holders. GPIState pairs an input id with a level, and GPITrigger groups two such
 * state arrays with a trigger type and a read timeout.
 */
namespace LanmeBex
{
    public class GPIState
    {
        public GPIState(int gid, bool gstate)
        {
            GpiId = gid;
            State = gstate;
        }

        internal GPIState() { }

        public int GpiId { get; set; }

        public bool State { get; set; }
    }
    public class GPITrigger
    {
        public GPITrigger() { }
        public GPIState[] Trigger1State { get; set; }

        public GPIState[] Trigger2State { get; set; }

        public GPITriggerType TriggerType { get; set; }

        public int ReadTimeout { get; set; }
    }
}
