using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace selneNo.Infra.Platform;

/// <summary>
/// Defines methods for validating digital signatures and certificate keys.
/// </summary>
public interface ISignatureValidator
{
    /// <summary>
    /// Determines whether the specified file is digitally signed.
    /// </summary>
    /// <param name="filePath">The path to the file to check for a digital signature.</param>
    /// <param name="errorMessage">When this method returns, contains any error message that occurred during validation.</param>
    /// <returns><c>true</c> if the file is digitally signed; otherwise, <c>false</c>.</returns>
    bool IsDigitallySigned(string filePath, out string errorMessage);

    /// <summary>
    /// Determines whether the certificate of the specified file matches the provided certificate key.
    /// </summary>
    /// <param name="filePath">The path to the file whose certificate is to be checked.</param>
    /// <param name="certificateKey">The expected certificate key to compare against.</param>
    /// <param name="errorMessage">When this method returns, contains any error message that occurred during validation.</param>
    /// <returns><c>true</c> if the certificate key matches; otherwise, <c>false</c>.</returns>
    [ExcludeFromCodeCoverage]
    public bool IsCertificateKeyEqual(string filePath, string certificateKey, out string errorMessage)
    {
        // Any exception from reading or parsing the file ends in the catch below, so callers get
        // false with a message instead of a throw.
        try
        {
            var certInfo = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));

            // The comparison key joins subject and thumbprint with a pipe, for example
            // "CN=Example|AB12...". The expected key must use the same order and separator.
            var currentCertificateKey = $"{certInfo.Subject}|{certInfo.Thumbprint}";
            errorMessage = string.Empty;
            // Ordinal, case-sensitive comparison, so a thumbprint given in lower case will not
            // match.
            return currentCertificateKey == certificateKey;
        }
        catch (Exception ex)
        {
            // A failure is reported through errorMessage and falls through to return false.
            errorMessage = "Unable to validate package signature. Ex: " + ex.Message;
        }

        return false;
    }
}
