/*
 * Combines several read plans into one plan, summing their weights once at construction and
 * printing the sub-plans in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanmeBex
{
    public class MultiReadPlan : ReadPlan
    {
        internal ReadPlan[] Plans;
        public int TotalWeight = 0;

        public MultiReadPlan(ReadPlan[] plans)
        {
            // The array is stored, not copied, and TotalWeight is not recomputed if a plan changes
            // later. For example, weights 100 and 50 give 150, and a null array throws at
            // plans.Length.
            Plans = plans;
            for (int i = 0; i < plans.Length; i++)
                TotalWeight += plans[i].Weight;
        }

        public ReadPlan[] RPlans
        {
            get
            {
                return Plans;
            }
        }

        public override string ToString()
        {
            List<string> sublist = new List<string>();

            foreach (ReadPlan plan in Plans)
            {
                sublist.Add(plan.ToString());
            }

            return string.Format("MultiReadPlan:[{0}]",
                                  string.Join(", ", sublist.ToArray()));
        }
    }
}
