/*
 * Exercises the licence tool through its entry point, together with the License class that reads
 * licence files. Tool invokes the tool's Main by reflection and captures its output, Key writes a
 * fresh RSA private key to sign with, and Load reads a file as version 1.7.2 would at the current
 * time. The tests cover the generate, encrypt and decrypt verbs and how License reports missing,
 * malformed and changed files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using FennoTia;
using Xunit;

namespace Security.Tests
{
    public class LicenseTests
    {
        private readonly string _dir = TestUtil.TempDir();

        /// <summary>
        /// Runs the licence tool's Main; returns its exit code and output.
        /// </summary>
        private static (int Code, string Output) Tool(params string[] args)
        {
            int code = 0;
            // The entry point is found through the assembly that holds License, and its int return
            // value becomes the exit code.
            string output = TestUtil.Capture(() => code = (int)typeof(License).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            return (code, output);
        }

        private string Key()
        {
            string key = Path.Combine(_dir, "private.pem");
            // Each call writes a new 2048-bit key in PKCS#1 PEM form over the same file.
            using (RSA rsa = RSA.Create(2048))
            {
                File.WriteAllText(key, rsa.ExportRSAPrivateKeyPem());
            }
            return key;
        }

        private License Load(string file)
        {
            return new License(DateTimeOffset.Now, new Version("1.7.2"), file);
        }

        [Fact]
        public void Generate_TrialLicence_ParsesButFailsTheSignatureCheck()
        {
            string output = Path.Combine(_dir, "out/trial.xml");
            var result = Tool("generate", "--key", Key(), "--email", "a@example.org", "-o", output, "--sensors", "3");

            Assert.Equal(0, result.Code);
            License license = Load(output);
            Assert.Equal(LicType.Trial, license.Type);
            Assert.Equal("a@example.org", license.Email);
            // A trial expires 60 days after today's local date.
            Assert.Equal(DateTimeOffset.Now.Date.AddDays(60), license.Expired.LocalDateTime.Date);
            // Signed with a key made just now, the licence parses but fails verification, so the
            // reason is the bare invalid message.
            Assert.False(license.Status);
            Assert.Equal("License is invalid", license.StatusReason);
        }

        [Fact]
        public void Generate_LimitedLicences_NeedASerial()
        {
            string key = Key();
            string output = Path.Combine(_dir, "limited.xml");

            foreach (string limit in new[] { "--time-limit", "--version-limit" })
            {
                // Both limited types are refused without --serial, and no file is written.
                var refused = Tool("generate", "--key", key, "--email", "e", "-o", output, limit, limit == "--time-limit" ? "2030-01-02" : "2.0");
                Assert.Contains("Serial number is requried", refused.Output);
                Assert.False(File.Exists(output));
            }

            Tool("generate", "--key", key, "--email", "e", "-o", output, "--version-limit", "2.0.1", "--serial", "SN-1");
            License version = Load(output);
            Assert.Equal((LicType.VersionLimit, new Version(2, 0, 1), "SN-1", "License is invalid"), (version.Type, version.Version, version.LicenseNumber, version.StatusReason));

            Tool("generate", "--key", key, "--email", "e", "-o", output, "--time-limit", "2030-01-02", "--serial", "SN-1");
            License time = Load(output);
            // The time limit date becomes Expired and is compared here as a local date.
            Assert.Equal((LicType.TimeLimit, new DateTime(2030, 1, 2)), (time.Type, time.Expired.LocalDateTime.Date));
        }

        [Fact]
        public void Generate_WithEncrypt_WritesTheLicenceEncryptedAndNothingWithoutAKey()
        {
            string output = Path.Combine(_dir, "licence.crypt");
            Tool("generate", "--key", Key(), "--email", "e", "-o", output, "--encrypt", "secret");

            string decrypted = Path.Combine(_dir, "licence.xml");
            // --encrypt stores the licence as password-encrypted text, which
            // Crypt.DecryptWithPassword turns back into readable licence XML.
            File.WriteAllText(decrypted, Crypt.DecryptWithPassword(File.ReadAllText(output), "secret"));
            Assert.Equal(LicType.Trial, Load(decrypted).Type);
            Assert.ThrowsAny<CryptographicException>(() => Crypt.DecryptWithPassword(File.ReadAllText(output), "wrong"));

            string none = Path.Combine(_dir, "none.xml");
            // A key path that does not exist makes generate write nothing.
            Tool("generate", "--key", Path.Combine(_dir, "missing.pem"), "--email", "e", "-o", none);
            Assert.False(File.Exists(none));
        }

        [Fact]
        public void EncryptAndDecrypt_WriteBesideTheFileAndRefuseAMissingFile()
        {
            string file = Path.Combine(_dir, "a.txt");
            File.WriteAllText(file, "line one\nline two ü\n");

            Assert.Equal(0, Tool("encrypt", "--key", "pw", file).Code);
            Assert.NotEqual(File.ReadAllText(file), File.ReadAllText(file + ".crypt"));
            Assert.Equal(0, Tool("decrypt", "--key", "pw", file + ".crypt").Code);
            // encrypt writes beside its input with a .crypt suffix, and decrypt swaps .crypt for
            // .decrypt; the text comes back unchanged, including the non-ASCII letter.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(_dir, "a.txt.decrypt")));

            foreach (string verb in new[] { "encrypt", "decrypt" })
            {
                var missing = Tool(verb, "--key", "pw", Path.Combine(_dir, "missing"));
                // Both verbs exit with 1 and print only the not-found message when the input is
                // missing.
                Assert.Equal((1, "File not found"), (missing.Code, missing.Output.Trim()));
            }
        }

        [Fact]
        public void License_ReportsMissingAndBrokenFilesAndReloadsWhenTheFileChanges()
        {
            string file = Path.Combine(_dir, "welvalia.license");
            License license = Load(file);
            // A missing file gives type None and a not-found reason without throwing.
            Assert.Equal((LicType.None, false, "No license found"), (license.Type, license.Status, license.StatusReason));

            File.WriteAllText(file, "<license><body/><body/></license>");
            // Check reads the file that now exists and rejects two body elements.
            license.Check();
            Assert.StartsWith("License is invalid: format is wrong: License failed: More that one body", license.StatusReason);

            File.WriteAllText(file, "<license><body><serial/><type>Trial</type><timestamp>1</timestamp><expiry>1</expiry><sensors>1</sensors><email/></body></license>");
            // Each rewrite is given a later write time so that Check treats it as a change.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            license.Check();
            // A well-formed body that has no signature element fails at verification.
            Assert.Equal("License is invalid: format is wrong: Verification failed: No Signature was found in the document.", license.StatusReason);

            File.WriteAllText(file, "not xml");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(2));
            license.Check();
            // Text that is not XML is still reported as a format error and leaves Status false.
            Assert.StartsWith("License is invalid: format is wrong: ", license.StatusReason);
            Assert.False(license.Status);
        }
    }
}
