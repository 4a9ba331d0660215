/*
 * Defines a ReadPlan subtype that adds no members or behavior.
 */
namespace LanmeBex
{
    class AutoReadPlan : ReadPlan
    {
        /// <summary>
        /// Empty body, so construction only runs ReadPlan's parameterless constructor.
        /// </summary>
        public AutoReadPlan()
        {

        }
    }
}
