/*
 * Holds one diagnosis: severity, explanation, fix, and repeat count.
 */
namespace SmartClone.Protocol
{
    public class DiagResult
    {
        public Sev Severity;
        public string Component, Problem, Cause, Solution;
        public int Hits = 1;
    }
}
