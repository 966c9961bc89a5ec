/*
 * Checks how certificates are filtered by search text and which date notice they get. One fixed
 * certificate is used, with its validity window set relative to a fixed Now.
 */
using CalnoDex.BrowserCore;
using CalnoDex.BrowserLauncher;

namespace CalnoDex.Tests;

public sealed class CertificatePresentationTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LocalCertificateMetadata Certificate(DateTimeOffset notBefore, DateTimeOffset notAfter) => new(
        "CN=José Núñez Peña, SERIALNUMBER=IDCES-12345678Z", "CN=AC FNMT Usuarios, O=FNMT-RCM, C=ES", notBefore, notAfter,
        "0A1B2C", new string('f', 64), true, true, "CurrentUser.My", CertificateSigningUsage.Available, false);

    [Theory]
    [InlineData("jose nunez", 0, true)]
    [InlineData("NÚÑEZ fnmt currentuser", 0, true)]
    [InlineData("jose garcia", 0, false)]
    [InlineData("jose", CertificatePresentation.MaxQueryChars + 1, false)]
    public void MatchesEveryWordIgnoringAccentsAndRefusesLongQueries(string query, int padTo, bool expected) =>
        Assert.Equal(expected, CertificatePresentation.Matches(Certificate(Now.AddYears(-1), Now.AddYears(1)), query.PadRight(padTo)));

    [Theory]
    [InlineData(-48, -1, "Caducado por fecha")]
    [InlineData(1, 48, "Aún no vigente por fecha")]
    [InlineData(-48, 23, "Caduca en menos de 24 h (solo fecha)")]
    [InlineData(-48, 29.5 * 24, "Caduca en 30 días (solo fecha)")]
    [InlineData(-48, 30.5 * 24, "Dentro de fechas declaradas")]
    public void DateNoticeFollowsTheDeclaredDates(double notBeforeHours, double notAfterHours, string expected) =>
        Assert.Equal(expected, CertificatePresentation.DateNotice(Certificate(Now.AddHours(notBeforeHours), Now.AddHours(notAfterHours)), Now));
}
