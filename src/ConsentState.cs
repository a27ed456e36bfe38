/*
 * Consent can be granted, denied or still pending a decision.
 */
namespace Mode.Metrics.Windows;

public enum ConsentState { Granted, Denied, Pending }
