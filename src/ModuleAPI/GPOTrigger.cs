using System;

namespace LanmeBex
{
   public class GPOTrigger
   {
        public GPOTrigger()
       {}
        public bool IsTrigger { get; set; }
        public int TriggerTimeOFDuration { get; set; }
        public DateTime TriggerStartTime { get; set; }
        public int TriggerGpo { get; set; }
        /// <summary>
        /// Gpo state when disable trigger gpo
        /// </summary>
        public bool GpoStatus { get; set; }

        /// <summary>
        /// Gpo state When enable trigger gpo
        /// </summary>
        public bool TriggerGpoStatus { get; set; }
    }
}
