/*
 * Holds the installer's shared pieces: settings read from the environment, command-line flags, a
 * two-language text picker, an exception type for user-facing failures and the reader for the
 * signed release data. ReleaseManifest.Parse checks the downloaded text against
 * BuildConfig.PublicKey. It reports any failure as an InstallerException whose text Localizer
 * picks, so callers can show the message as it is. The only state these types share is the current
 * UI culture, which Localizer reads on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace ValvoVio.WebInstaller
{
    internal enum Phase { Running, Done, Failed }

    /// <summary>
    /// Build-time settings. The manifest address is where every update check starts.
    /// </summary>
    internal static class BuildConfig
    {
        /// <summary>
        /// Both fields are read once, when the class is first used. An environment variable set
        /// after that point is not seen, so anything that overrides them must set it beforehand.
        /// </summary>
        public static readonly string ManifestUrl = Environment.GetEnvironmentVariable("VALVOVIO_MANIFEST_URL") ?? "https://valvovio.example/releases/latest.json";

        /// <summary>
        /// The decoded key needs at least 64 bytes. Parse reads the first 32 as the X coordinate
        /// and the next 32 as the Y coordinate of a P-256 point, each as an unsigned big-endian
        /// number.
        /// </summary>
        public static readonly string PublicKey = Environment.GetEnvironmentVariable("VALVOVIO_PUBLIC_KEY") ?? "vgz/SNb9imlXc/FgD/jJt5qwddQk65dAYuXzbh+liXFgEvOJHQ5QX9zfXP7X0PXTefR2mW9zu/sbigXcFEfUQg==";
    }

    /// <summary>
    /// The command line: --demo, --demo-fail (a demo that fails) and --update (the background
    /// updater).
    /// </summary>
    internal sealed class Options
    {
        public readonly bool Demo;

        public readonly bool DemoFail;

        public readonly bool Update;

        /// <summary>
        /// Flags only ever turn on. An unknown argument is ignored and order doesn't matter, so
        /// "--demo-fail --demo" still leaves DemoFail set.
        /// </summary>
        public Options(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg == "--demo")
                {
                    Demo = true;
                }
                else if (arg == "--demo-fail")
                {
                    Demo = DemoFail = true;
                }
                else if (arg == "--update")
                {
                    Update = true;
                }
            }
        }
    }

    internal static class Localizer
    {
        public static bool Arabic
        {
            // Only the language is compared, so every Arabic region counts. The culture is read
            // again on each call.
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar"; }
        }

        public static string Localize(string arabic, string english)
        {
            return Arabic ? arabic : english;
        }
    }

    /// <summary>
    /// A failure whose message is shown to the user as it is.
    /// </summary>
    internal sealed class InstallerException : Exception
    {
        public InstallerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// latest.json: {"manifest": base64 of the manifest JSON, "signature": base64 of r‖s}, an
    /// ECDSA P-256 signature over SHA-256 of the manifest bytes by the key in BuildConfig.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        public string Version;

        public string Url;

        public long Size;

        public string Sha256;

        public string PublishedAt;

        /// <summary>
        /// Every step up to the signature check sits in one try block. Malformed JSON, a missing
        /// field, bad base64, or a key that is too short or not on the curve all end as the same
        /// unsigned-release error.
        /// </summary>
        public static ReleaseManifest Parse(string text)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            byte[] manifest;
            bool valid;
            try
            {
                Dictionary<string, object> signed = serializer.Deserialize<Dictionary<string, object>>(text);
                manifest = Convert.FromBase64String((string)signed["manifest"]);
                byte[] signature = Convert.FromBase64String((string)signed["signature"]);
                byte[] key = Convert.FromBase64String(BuildConfig.PublicKey);
                X9ECParameters curve = NistNamedCurves.GetByName("P-256");
                ECPublicKeyParameters publicKey = new ECPublicKeyParameters(curve.Curve.CreatePoint(
                    new BigInteger(1, key, 0, 32), new BigInteger(1, key, 32, 32)), new ECDomainParameters(curve));
                ECDsaSigner verifier = new ECDsaSigner();
                verifier.Init(false, publicKey);
                byte[] hash;
                using (SHA256 sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(manifest);
                }
                // The signature must be exactly 64 bytes, r then s. Any other length fails before
                // VerifySignature runs.
                valid = signature.Length == 64 && verifier.VerifySignature(hash,
                    new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
            }
            catch (Exception)
            {
                manifest = null;
                valid = false;
            }
            if (!valid)
            {
                throw new InstallerException(Localizer.Localize(
                    "بيانات الإصدار غير موقّعة من ValvoVio. تم إيقاف التثبيت حفاظاً على أمان جهازك.",
                    "The release information isn't signed by ValvoVio. Setup stopped to keep your PC safe."));
            }
            // The manifest is parsed only after verification, from the same bytes that were
            // hashed, so every field read below is one that was signed.
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(manifest));
            ReleaseManifest result = new ReleaseManifest();
            result.Version = Convert.ToString(data["version"]);
            result.Url = Convert.ToString(data["url"]);
            result.Size = Convert.ToInt64(data["size"]);
            result.Sha256 = Convert.ToString(data["sha256"]);
            result.PublishedAt = Convert.ToString(data["published_at"]);
            return result;
        }
    }
}
