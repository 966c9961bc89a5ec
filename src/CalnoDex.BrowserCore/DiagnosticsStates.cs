/*
 * Enumerations for what local diagnostics found about the AutoFirma protocol handler, certificate
 * reading, signing usage and certificate dates.
 */
namespace CalnoDex.BrowserCore;

public enum AutoFirmaProtocolStatus { UnsupportedPlatform, NotRegistered, Registered, Unavailable }

public enum CertificateReadStatus { ConsentRequired, UnsupportedPlatform, Success, Partial, Unavailable }

public enum CertificateSigningUsage { Unknown, NotSpecified, Available, Absent }

public enum CertificateDateState { NotYetValid, WithinDeclaredDates, Expired }
