/*
 * Checks a firmware file against a detached RSA signature and throws a SetupToolException unless
 * it verifies. The public key comes from a certificate next to the executing assembly, the
 * developer one for versions starting with "0." and the release one otherwise; any exception along
 * the way is logged and counted as a failed verification.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SetupTool.Helpers
{
    public static class FirmwareVerification
    {
        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both paths are relative and get combined with the executing assembly's directory.
        /// </summary>
        static readonly string CERTIFICATE = @"certificates\certificate.crt";
        static readonly string CERTIFICATE_DEVELOPERVERSION = @"certificates\certificate_dv.crt";

        static void Verify(string firmwarePath, string signaturePath)
        {
            var fileVerified = false;
            var fileMissing = false;
            var isRsaPublicKey = true;

            try
            {
                // Only an absent signature file leads to the missing-signature error type; every
                // other failure uses the verification-fail type.
                if (File.Exists(signaturePath))
                {
                    var version = "";
                    Program.GetVersionInfo(ref version);
                    var useReleaseCertificate = !version.StartsWith("0."); //Developer versions start from 0.x.y.z release 1.numb.x.y

                    var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    logger.Debug("currentDirectory: {0}", currentDirectory);
                    string certificateLocation;
                    if (useReleaseCertificate)
                    {
                        certificateLocation = Path.Combine(currentDirectory, CERTIFICATE);
                    }
                    else
                    {
                        certificateLocation = Path.Combine(currentDirectory, CERTIFICATE_DEVELOPERVERSION);
                    }
                    // A missing or unreadable certificate file throws here and ends up as a
                    // verification failure.
                    var cert = new X509Certificate2(certificateLocation);
                    if (isRsaPublicKey)
                    {
                        // GetRSAPublicKey gives null when the certificate's key is not RSA, which
                        // leaves fileVerified false.
                        var publicKey = cert.GetRSAPublicKey();

                        if (publicKey != null)
                        {
                            // The signature file holds Base64 text; the firmware bytes are checked
                            // with SHA-256 and PKCS#1 v1.5 padding, and bad Base64 throws
                            // FormatException into the catch below.
                            fileVerified = publicKey.VerifyData(File.ReadAllBytes(firmwarePath), Convert.FromBase64String(File.ReadAllText(signaturePath)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                            
                            if (!fileVerified)
                            {
                                logger.Warn("Verification of signed firmware failed. firmwarePath: {0}", firmwarePath);
                            }
                        }
                        else
                        {
                            logger.Warn("The public key in certificate {0} is not using RSA", certificateLocation);
                        }
                    }
                }
                else
                {
                    fileMissing = true;
                    logger.Warn("Verification of signed firmware failed. The signature file is missing. firmwarePath: {0}", firmwarePath);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Signature file could not be validated. firmwarePath: {0}", firmwarePath);
            }

            // Returning normally is the only sign of success; the method has no result value.
            if (!fileVerified)
            {
                if (fileMissing)
                {
                    throw new SetupToolException("Firmware verification failed!", SetupToolErrorType.ERROR_FWU_MISSING_SIGNATURE_FILE);
                }
                else
                {
                    throw new SetupToolException("Firmware verification failed!", SetupToolErrorType.ERROR_FWU_VERIFICATION_FAIL);
                }
            }
        }


        /// <summary>
        /// Public entry point that just forwards to Verify.
        /// </summary>
        public static void VerifySignature(string firmwarePath, string signaturePath)
        {
            Verify(firmwarePath, signaturePath);
        }
    }
}
