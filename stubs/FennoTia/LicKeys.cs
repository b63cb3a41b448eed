// Stand-in for the maker's licence key: the public half of an RSA key pair made once for this
// build, whose private half was destroyed. No licence that can be made here passes the check.
using System;

namespace FennoTia
{
    public static class LicKeys
    {
        public static readonly byte[] MODULUS = Convert.FromBase64String(
            "2JRODFqF/YkGpAvgmodrd9M2Ow+Z4SC8RwZ91/JzRB8+LWloIU6aayNFxczndAeO/TehHaX6q7Z+pGMnrbs9vBmHyWNx+fTkr5YuE9gRSamGyavh8rsZIBnOWU+umNkqEpOR1wEbJpk4i69jVxIgU9K44EdoRIH+O8jV/u5/2XEZme1Y4+i3HrmszuGIM1Hm1Sm2/REaUurFIfNWQDpHAMu3Q7HQM2C3yb3gxsw9REZCW9exiAPqiliPuxYJNuSYPWrzr3Bxvsv0uFzyDjcLvDWl2+CtUHBv9yiFWUN+dxKD4tBA6Z6LT3kzvYLRFzKSB76zaEIEPr6OVZVNgayzsQ==");

        public static readonly byte[] EXPONENT = { 0x01, 0x00, 0x01 };
    }
}
