/*
 * Defines the severity levels assigned to findings.
 */
namespace FlowMonitor;

public enum Level { Info, Suspicious, Critical, Error, Verified }
