/*
 * Produces a signed XML licence. It reads an RSA private key, builds a license/body element tree
 * holding the licence fields, signs the whole document, and appends the signature under the root.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace FennoTia
{
    public static class LicGenerator
    {
        /// <summary>
        /// Builds the licence document License.LoadLicense reads, one body signed with an enveloped
        /// XML signature made with the private RSA key (PEM) in the file key. Returns "" when the
        /// key can't be read.
        /// </summary>
        public static string Generate(string key, LicType type, string serial, Version version, DateTimeOffset expiry, int sensors, string email)
        {
            using (RSA rsa = RSA.Create())
            {
                try
                {
                    // key is a file path, not PEM text, so a missing file and invalid PEM both end
                    // in the catch.
                    rsa.ImportFromPem(File.ReadAllText(key));
                }
                catch (Exception)
                {
                    return "";
                }

                var license = new XmlDocument();
                // The root is license with a single body child; the signature later becomes body's
                // sibling.
                XmlNode body = license.AppendChild(license.CreateElement("license")).AppendChild(license.CreateElement("body"));
                void Add(string name, string value)
                {
                    body.AppendChild(license.CreateElement(name)).InnerText = value;
                }

                Add("serial", serial ?? "");
                Add("type", type.ToString());
                // The issue time is in Unix seconds and is taken at generation, so two runs with
                // the same input give different documents.
                Add("timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
                // Only VersionLimit licences carry a version, and only TimeLimit or Trial ones
                // carry an expiry; for other types those arguments are ignored.
                if (type == LicType.VersionLimit)
                {
                    Add("version", version.ToString());
                }
                if (type == LicType.TimeLimit || type == LicType.Trial)
                {
                    Add("expiry", expiry.ToUnixTimeSeconds().ToString());
                }
                Add("sensors", sensors.ToString());
                Add("email", email);

                var signedXml = new SignedXml(license) { SigningKey = rsa };
                // An empty URI references the whole document. The enveloped transform removes the
                // Signature element from the digest, so appending it afterwards keeps the
                // signature valid.
                var reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.ComputeSignature();
                license.DocumentElement.AppendChild(license.ImportNode(signedXml.GetXml(), true));

                return license.OuterXml;
            }
        }
    }
}
