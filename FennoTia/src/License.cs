/*
 * Loads an XML license file, reads its single body element and checks the document's XML signature
 * against a built-in RSA public key. It then applies limits by license type: a machine serial
 * match for non-trial licenses, a build-time window for trials, an expiry day for time-limited and
 * trial licenses, and a maximum program version for version-limited ones. The constructor loads at
 * once, and Check reloads only when the file disappears or its last-write time changes. Parse and
 * verification failures leave Status false with a reason instead of letting an exception escape,
 * and loading and verifying run under a per-instance lock.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;


namespace FennoTia
{
    /// <summary>
    /// License kinds are parsed by name from the body's type element, and LoadLicense assigns None
    /// itself when the file is missing.
    /// </summary>
    public enum LicType
    {
        None,
        Trial,
        TimeLimit,
        VersionLimit
    }

    public class License
    {
        private static object _serialNumberLock = new object();
        private static string _serialNumber;

        /// <summary>
        /// The machine serial is computed on first access and cached for the process, and the lock
        /// with a second null check makes concurrent first callers compute it once.
        /// </summary>
        public static string SerialNumber
        {
            get
            {
                if (_serialNumber != null) { return _serialNumber; }

                lock (_serialNumberLock)
                {
                    if (_serialNumber == null)
                    {
                        _serialNumber = LicSerial.GetSerial();
                    }
                    return _serialNumber;
                }
            }
        }

        private DateTimeOffset _currentBuildTime;
        private Version _currentVersion;
        private string _licenseFile;
        private XmlDocument _license;
        private string _licenseNumber;
        private LicType _licenseType;
        private Version _version;
        private bool _versionValid;
        private DateTimeOffset _expired;
        private bool _expiredValid;
        private int _sensors;
        private DateTimeOffset _timestamp;
        private string _email;
        private bool _status;
        private string _statusReason;
        private DateTimeOffset _lastChecked;
        /// <summary>
        /// This is the file's last-write time as of the latest load, and Check compares against it
        /// to decide whether to reload.
        /// </summary>
        private DateTime _licenseFileVersion;

        public string LicenseNumber => _licenseNumber;
        public LicType Type => _licenseType;
        public Version Version => _version;
        public bool VersionValid => _versionValid;
        public DateTimeOffset Expired => _expired;
        public bool ExpiredValid => _expiredValid;
        public DateTimeOffset Timestamp => _timestamp;
        public string Email => _email;
        public bool Status => _status;
        public string StatusReason => _statusReason;

        private object _licenseLock = new object();

        /// <summary>
        /// The constructor loads and verifies at once, so Status is meaningful as soon as it
        /// returns, and buildTime and version describe the running program for Verify's
        /// comparisons.
        /// </summary>
        public License(DateTimeOffset buildTime, Version version, string licenseFile)
        {
            _currentBuildTime = buildTime;
            _currentVersion = version;
            _licenseFile = licenseFile;
            LoadLicense();
        }

        void LoadLicense()
        {
            lock (_licenseLock)
            {
                // A missing file resets the public fields to an empty, failed state, and the
                // validity flags stay true because nothing has expired or been outgrown.
                if (!System.IO.File.Exists(_licenseFile))
                {
                    _licenseNumber = "";
                    _licenseType = LicType.None;
                    _timestamp = DateTimeOffset.MinValue;
                    _version = new Version(0, 0, 0);
                    _expired = DateTimeOffset.MinValue;
                    _email = "";
                    _status = false;
                    _statusReason = "No license found";
                    _expiredValid = true;
                    _versionValid = true;
                    _license = null;
                    _licenseFileVersion = DateTime.MinValue;
                    return;
                }

                try
                {
                    // The write time is recorded before parsing, so Check does not re-parse a
                    // malformed file until it is modified again.
                    _licenseFileVersion = System.IO.File.GetLastWriteTime(_licenseFile);

                    _license = new XmlDocument();
                    _license.Load(_licenseFile);
                    var bodies = _license.GetElementsByTagName("body");

                    if (bodies.Count <= 0)
                    {
                        throw new Exception("License failed: No body was found in the document.");
                    }
                    if (bodies.Count >= 2)
                    {
                        throw new Exception("License failed: More that one body was found for the document.");
                    }

                    var body = (XmlElement)bodies[0];
                    // A missing child element makes the indexer return null, and the exception
                    // that follows lands in the catch below as a format error, as do an unknown
                    // type name and a number too large for Int32.
                    _licenseNumber = body["serial"].InnerText;
                    _licenseType = Enum.Parse<LicType>(body["type"].InnerText);
                    // Timestamp and expiry are Unix seconds parsed as Int32, so any value above
                    // 2147483647 fails with an overflow.
                    _timestamp = DateTimeOffset.FromUnixTimeSeconds(Int32.Parse(body["timestamp"].InnerText));

                    if (_licenseType == LicType.VersionLimit)
                    {
                        // The version is read only for VersionLimit, and for other types _version
                        // keeps whatever it held before, which is null on a fresh instance.
                        _version = new Version(body["version"].InnerText);
                    }

                    if (_licenseType == LicType.TimeLimit || _licenseType == LicType.Trial)
                    {
                        _expired = DateTimeOffset.FromUnixTimeSeconds(Int32.Parse(body["expiry"].InnerText));
                    }

                    _sensors = Int32.Parse(body["sensors"].InnerText);
                    _email = body["email"].InnerText;

                    // Verify throws for a missing or repeated Signature before entering its own
                    // try, so those cases arrive here and are reported as format errors.
                    Verify();
                }
                catch (Exception ex)
                {
                    // Fields parsed before the failure keep their new values, and only the status,
                    // reason and flags are set here.
                    _status = false;
                    _statusReason = "License is invalid: format is wrong: " + ex.Message;
                    _expiredValid = true;
                    _versionValid = true;
                }
            }
        }


        /// <summary>
        /// Callers can poll this cheaply, but while the file is absent each call reloads and resets
        /// to the no-license state.
        /// </summary>
        public void Check()
        {
            if (!System.IO.File.Exists(_licenseFile) || System.IO.File.GetLastWriteTime(_licenseFile) != _licenseFileVersion)
            {
                LoadLicense();
            }
        }


        /// <summary>
        /// Verify collects results in locals and publishes them in finally, so each early return
        /// inside the try still writes all four fields, and the first failing check decides the
        /// reason.
        /// </summary>
        void Verify()
        {
            bool status = true;
            string reason = "OK";
            bool expValid = true;
            bool verValid = true;

            var signatures = _license.GetElementsByTagName("Signature");

            if (signatures.Count <= 0)
            {
                throw new Exception("Verification failed: No Signature was found in the document.");
            }
            else if (signatures.Count >= 2)
            {
                throw new Exception("Verification failed: More that one signature was found for the document.");
            }

            // The signature is checked against the whole loaded document, not just the body.
            var signedXml = new SignedXml(_license);
            signedXml.LoadXml((XmlElement)signatures[0]);

            try
            {
                using (RSA rsa = RSA.Create())
                {
                    // Only public parameters are imported, so this key can verify signatures but
                    // not create them.
                    var publicParameters = new RSAParameters
                    {
                        Modulus = LicKeys.MODULUS,
                        Exponent = LicKeys.EXPONENT
                    };
                    rsa.ImportParameters(publicParameters);

                    if (!signedXml.CheckSignature(rsa))
                    {
                        reason = "License is invalid";
                        status = false;
                        return;
                    }
                }

                // Non-trial licenses are bound to this machine: the serial in the file must equal
                // the local serial, and an empty local serial always fails.
                if (_licenseType != LicType.Trial)
                {
                    if (SerialNumber == "" || SerialNumber != _licenseNumber)
                    {
                        reason = "Serial number is not correct";
                        status = false;
                        return;
                    }
                }
                else if (_currentBuildTime < _timestamp && (_timestamp - _currentBuildTime) > new TimeSpan(0, 0, 30))
                {
                    // A trial fails when the license timestamp is more than 30 seconds after this
                    // build's time: with a build at 12:00:00, a timestamp of 12:00:45 fails, while
                    // 12:00:20 or any earlier timestamp passes.
                    reason = "license is invalid for this Snowl version";
                    status = false;
                    return;
                }

                if (_licenseType == LicType.TimeLimit || _licenseType == LicType.Trial)
                {
                    // Expiry compares calendar days with one day of grace, so an expiry on day D
                    // stays valid through D+1 and fails from D+2.
                    if (DateTimeOffset.Now.Date > _expired.AddDays(1).Date)
                    {
                        reason = "License has expired";
                        status = false;
                        expValid = false;
                        return;
                    }
                }
                else if (_licenseType == LicType.VersionLimit)
                {
                    // The licensed version is an upper bound: a 2.1.0 license fails for program
                    // version 2.1.5 and passes for 2.0.9.
                    if (_currentVersion > _version)
                    {
                        reason = "License has expired";
                        status = false;
                        verValid = false;
                        return;
                    }
                }
            }
            catch
            {
                // This catches exceptions from the signature check or the serial lookup, and the
                // validity flags keep their true defaults.
                status = false;
                reason = "some errors with license";
            }
            finally
            {
                _status = status;
                _statusReason = reason;
                _expiredValid = expValid;
                _versionValid = verValid;
            }
        }


    }
}
