/*
 * Decides whether this machine may run the product, and reports the result as an exit code. It
 * returns 0 only when the license file names the product, matches the machine UUID reported by
 * WMI, has not expired, and passes an RSA SHA-256 signature check, and when the clock has not gone
 * back before the last successful run. ReadLicense turns the KEY=VALUE file into a dictionary.
 * GetComputerUuid supplies the normalized machine ID, and Main runs the checks in a fixed order.
 * Each successful run writes its date to the state file, and later runs read that date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SWPCADLicenseHelper
{
    internal static class Program
    {
        private const string LicensePath = @"D:\EPLAN\SWPCAD.LIC";
        private const string StatePath = @"D:\EPLAN\SWPCAD_CLOCK.DAT";
        private const string Product = "SWP-CAD";
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>j6nMPW8HRYWftntULsQ1A4B2GBRDASqvED7RmIrJqiaH6ad8cwqDIrFqacbROKBOnK49pISjwV042xo9XGouOIh0WCQSNWm5vTQ6vaYcaV5qLt9rlvZekUlfHf6SLGc/rTR3OH7j3szVkNCcgbPS7HgNatlIznQm5FdIjkicYHveGeOP2JASoLUU7sJxW4YU0qNkS4ZVLWMvondqOGLC0KdnIAGVJe64zIKVhd7KxTHvSQeRY5HKQFNff1RR9MWsyRBtghfDNsU1UQDQD29mjM7YyPRGkNtmdbqeMuj57JOypCt6jh3WsXP8Su4VSQbyX/HkS31kH0mSTRO1Wuqpgw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The checks run in order and the first one that fails decides the code. Any exception
        /// also yields 30, the same code as a missing or malformed expiry; this includes invalid
        /// Base64 in the signature and an unreadable file.
        /// </summary>
        private static int Main()
        {
            try
            {
                string uuid = GetComputerUuid();
                if (string.IsNullOrWhiteSpace(uuid)) return 20;

                Dictionary<string, string> items = ReadLicense(LicensePath);
                if (items == null) return 21;

                string productValue;
                if (!items.TryGetValue("PRODUCT", out productValue) || !string.Equals(productValue, Product, StringComparison.Ordinal))
                    return 22;

                string licUuid;
                // The machine value was already trimmed and upper-cased, so the two sides are
                // compared case-insensitively after trimming the license side.
                if (!items.TryGetValue("UUID", out licUuid) || !string.Equals(licUuid.Trim(), uuid, StringComparison.OrdinalIgnoreCase))
                    return 23;

                string expiryText;
                DateTime expiry;
                if (!items.TryGetValue("EXPIRY", out expiryText) || !DateTime.TryParseExact(expiryText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry))
                    return 30;
                expiry = expiry.Date;

                DateTime today = DateTime.Now.Date;
                DateTime lastRun;
                // If the state file is absent or unparsable, the rollback check is skipped. If the
                // last success was recorded as day D and today is D minus one, the result is 24.
                if (File.Exists(StatePath) && DateTime.TryParseExact(File.ReadAllText(StatePath).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastRun))
                {
                    if (today < lastRun.Date)
                        return 24;
                }
                // Both values are date-only, so the expiry day itself still passes and the license
                // fails from the next day.
                if (today > expiry)
                    return 25;

                string signatureText;
                if (!items.TryGetValue("SIGNATURE", out signatureText))
                    return 26;
                byte[] signature = Convert.FromBase64String(signatureText);
                // The message joins the upper-cased machine UUID, the trimmed expiry text and the
                // product with "|". Verification succeeds only for a signature over that exact
                // string.
                byte[] data = Encoding.UTF8.GetBytes(uuid + "|" + expiryText + "|" + productValue);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature))
                        return 26;
                }

                // The date is written only after every check passes, so a failing run never
                // advances the recorded date.
                File.WriteAllText(StatePath, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Encoding.UTF8);
                return 0;
            }
            catch
            {
                return 30;
            }
        }

        private static string GetComputerUuid()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                using (ManagementObjectCollection objects = searcher.Get())
                {
                    // The first non-blank UUID wins. WMI errors are swallowed and give null, which
                    // Main maps to 20.
                    foreach (ManagementObject item in objects)
                    {
                        string value = item["UUID"] as string;
                        if (!string.IsNullOrWhiteSpace(value))
                            return value.Trim().ToUpperInvariant();
                    }
                }
            }
            catch { }
            return null;
        }

        private static Dictionary<string, string> ReadLicense(string path)
        {
            if (!File.Exists(path)) return null;
            // Keys match case-insensitively, and a repeated key keeps its last value.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                int index = line.IndexOf('=');
                // Lines without "=" or starting with "=" are skipped. The value is everything
                // after the first "=", so Base64 padding such as "==" survives.
                if (index <= 0) continue;
                result[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return result;
        }
    }
}
