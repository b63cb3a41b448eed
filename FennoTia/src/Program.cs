/*
 * A command-line tool with three verbs: generate builds a license, optionally encrypts it with a
 * password and writes it to a file or the console, while encrypt and decrypt transform any text
 * file with a password and write the result beside it. Main parses the verb with the CommandLine
 * library and routes each parsed options type to its handler, whose return value becomes the
 * process exit code.
 */
using System;
using System.IO;
using CommandLine;

namespace FennoTia
{
    class Program
    {
        public class Options
        {
            [Option('v', "verbose", Required = false, HelpText = "Set output to verbose messages.")]
            public bool Verbose { get; set; }
        }

        /// <summary>
        /// If both version-limit and time-limit are given, version-limit wins and time-limit is
        /// ignored.
        /// </summary>
        [Verb("generate", HelpText = "Generate license.")]
        class GenerateOptions
        {
            [Option("key", Required = true, HelpText = "Private rsa key.")]
            public string Key { get; set; }
            [Option("time-limit", Required = false, HelpText = "Limit time.")]
            public string TimeLimit { get; set; }
            [Option("version-limit", Required = false, HelpText = "Limit version.")]
            public string VersionLimit { get; set; }
            [Option("email", Required = true, HelpText = "User email - accaunt in licensing.example.")]
            public string Email { get; set; }
            [Option("serial", Required = false, HelpText = "Snowl serial number.")]
            public string Serial { get; set; }
            [Option("encrypt", Required = false, HelpText = "Encrypt license.")]
            public string Encrypt { get; set; }
            /// <summary>
            /// Because this defaults to license.xml, the license goes to the console only when an
            /// empty name is passed explicitly.
            /// </summary>
            [Option('o', "output", Required = false, HelpText = "output filename with license.", Default = "license.xml")]
            public string Output { get; set; }
            /// <summary>
            /// When omitted this stays 0 and is passed to the generator as 0.
            /// </summary>
            [Option("sensors", Required = false, HelpText = "Limit count of sensors.")]
            public Int32 Sensors { get; set; }
        }

        [Verb("encrypt", HelpText = "Encrypt file.")]
        class EncryptOptions
        {
            [Option("key", Required = true, HelpText = "Password.")]
            public string Key { get; set; }
            [Value(0, MetaName = "file", HelpText = "File to encrypt.")]
            public string File { get; set; }
        }

        [Verb("decrypt", HelpText = "Decrypt file.")]
        class DecryptOptions
        {
            [Option("key", Required = true, HelpText = "Password.")]
            public string Key { get; set; }
            [Value(0, MetaName = "file", HelpText = "File to decrypt.")]
            public string File { get; set; }
        }

        static int GenerateLicense(GenerateOptions opts)
        {
            LicType type = LicType.Trial;
            // These defaults are passed for types that do not use them: version 0.0 for
            // non-version licenses and a default DateTimeOffset for version-limited ones.
            Version version = new Version();
            DateTimeOffset expiry = new DateTimeOffset();

            if (!String.IsNullOrEmpty(opts.VersionLimit))
            {
                type = LicType.VersionLimit;
                version = Version.Parse(opts.VersionLimit);
            }
            else if (!String.IsNullOrEmpty(opts.TimeLimit))
            {
                type = LicType.TimeLimit;
                // The text is parsed by DateTimeOffset.Parse, and an unparsable value throws out
                // of this method.
                expiry = DateTimeOffset.Parse(opts.TimeLimit);
            }
            else
            {
                type = LicType.Trial;
                // установка триала по умолчанию 
                expiry = DateTimeOffset.Now.Date.AddDays(60);
            }

            // Trials need no serial because License.Verify does not compare it for them, and this
            // error still exits with 0.
            if(String.IsNullOrEmpty(opts.Serial) && type != LicType.Trial)
            {
                Console.WriteLine("Serial number is requried for non trial license.");
                return 0;
            }

            string license = LicGenerator.Generate(opts.Key, type, opts.Serial, version, expiry, opts.Sensors, opts.Email);
            // An empty result writes nothing and still returns 0.
            if (!String.IsNullOrEmpty(license))
            {
                if (!String.IsNullOrEmpty(opts.Encrypt))
                {
                    license = Crypt.EncryptWithPassword(license, opts.Encrypt);
                }

                if (!String.IsNullOrEmpty(opts.Output))
                {
                    // Parent directories are created first, and a bare file name has no directory
                    // part, so nothing is created for it.
                    var directoryName = Path.GetDirectoryName(opts.Output);
                    if (!String.IsNullOrEmpty(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    File.WriteAllText(opts.Output, license);
                    Console.WriteLine("License successfully generated to " + opts.Output);
                }
                else
                {
                    Console.Write(license);
                }
            }

            return 0;
        }
        /// <summary>
        /// The result goes to the input name plus .crypt, the original file is kept, and an
        /// existing .crypt file is overwritten.
        /// </summary>
        static int Encrypt(EncryptOptions opts)
        {
            if (!File.Exists(opts.File))
            {
                Console.WriteLine("File not found");
                return 1;
            }
            string text = File.ReadAllText(opts.File);
            text = Crypt.EncryptWithPassword(text, opts.Key);
            File.WriteAllText(opts.File + ".crypt", text);
            return 0;
        }

        static int Decrypt(DecryptOptions opts)
        {
            if (!File.Exists(opts.File))
            {
                Console.WriteLine("File not found");
                return 1;
            }
            string text = File.ReadAllText(opts.File);
            text = Crypt.DecryptWithPassword(text, opts.Key);
            string outFile = opts.File;
            if (opts.File.EndsWith(".crypt"))
            {
                // This strips the six-character .crypt suffix before .decrypt is added, so
                // lic.xml.crypt becomes lic.xml.decrypt and lic.xml becomes lic.xml.decrypt.
                outFile = opts.File.Substring(0, opts.File.Length - 6);
            }

            outFile = outFile + ".decrypt";
            File.WriteAllText(outFile, text);

            return 0;
        }


        /// <summary>
        /// Exit codes come from the chosen handler, and parse errors, unknown verbs and help
        /// requests all return 1.
        /// </summary>
        static int Main(string[] args)
        {
            return CommandLine.Parser.Default.ParseArguments<GenerateOptions, EncryptOptions, DecryptOptions>(args)
              .MapResult(
                (GenerateOptions opts) => GenerateLicense(opts),
                (EncryptOptions opts) => Encrypt(opts),
                (DecryptOptions opts) => Decrypt(opts),
                errs => 1);
        }
    }
}
