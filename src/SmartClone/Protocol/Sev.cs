/*
 * Severity levels, ordered from informational and success through warning to failure and critical.
 */
namespace SmartClone.Protocol;

public enum Sev { Info, Ok, Warn, Fail, Crit }
