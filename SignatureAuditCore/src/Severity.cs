/*
 * Enums for the signature outcome states that the verifier assigns and for a three-level severity
 * scale.
 */
namespace SignatureAudit.Core;

public enum SignatureState { Valid, Unsigned, Invalid, Unverifiable, NotChecked, NotApplicable }
public enum Severity { Info, Warning, Error }
