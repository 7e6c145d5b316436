namespace Nop.Plugin.Misc.SalesCommissions.Licensing
{
    /// <summary>
    /// Constants for the license enforcement gate on the Sales Commissions plugin.
    /// </summary>
    public static class SalesCommissionsLicenseDefaults
    {
        /// <summary>
        /// Literal prefix of a signed (asymmetric) license: <c>LSIG1.&lt;payload-b64url&gt;.&lt;signature-b64url&gt;</c>.
        /// The signature covers the payload; the plugin only verifies. The only accepted license format.
        /// </summary>
        public const string LicensePrefix = "LSIG1";

        /// <summary>
        /// Product system name a verified signed license must be issued for (claims payload<c>.product</c> match).
        /// </summary>
        public const string ProductSystemName = "Misc.SalesCommissions";

        /// <summary>
        /// Days a previously licensed host keeps full access after its license lapses or becomes invalid.
        /// </summary>
        public const int GracePeriodDays = 14;

        /// <summary>
        /// Number of active salespeople that remain accessible while NO valid license is active.
        /// </summary>
        public const int TrialActiveSalespeopleQuota = 2;

        /// <summary>
        /// Cache key for the computed license status.
        /// </summary>
        public const string LicenseStatusCacheKey = "Nop.plugin.misc.salescommissions.license.status";

        /// <summary>
        /// Test P-256 (prime256v1) SubjectPublicKeyInfo (SPKI), standard Base64. Used ONLY when no build-injected
        /// key is present.
        /// </summary>
        private const string TestPublicKeyBase64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9RbgAvxG76wVVbiae1U8tmm5bv7qLLROLNt2lSWLnKIg1xqIA4acaYmv1Qz0vKJYYK4C+YPalwI5dFMcx8l0iw==";

        /// <summary>
        /// Build-injected production public key (SPKI, standard Base64); an empty value falls back to
        /// <see cref="TestPublicKeyBase64"/>.
        /// </summary>
        // SALES-COMMISSIONS-BUILD-INJECTED-PUBLIC-KEY-START
        private static void GetBuildInjectedPublicKey(ref string? value)
            => value = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYm9v/k6ouGramtJmO1migX/qe0pl52iPTLOXgjWHQOliIxa0ZAtsqXOKOTMdrGAd90LTR+JBBcWgo1esvF6G8Q==";
        // SALES-COMMISSIONS-BUILD-INJECTED-PUBLIC-KEY-END

        private static string? BuildInjectedPublicKeyBase64
        {
            get
            {
                // Starts null so that a generated body which leaves the value unset still falls
                // back to the test key.
                string? publicKey = null;
                // The ref method sits between marker comments so a build step can replace its body
                // with another key.
                GetBuildInjectedPublicKey(ref publicKey);
                return publicKey;
            }
        }

        /// <summary>Prefix of the signed online-validation verdict (<c>LSVR1.&lt;payload&gt;.&lt;sig&gt;</c>).</summary>
        public const string ValidationResponsePrefix = "LSVR1";

        /// <summary>Schema tag sent in the online-validation POST body.</summary>
        public const string ValidationRequestSchema = "LSVQ1";

        /// <summary>Absolute license-server validate URL.</summary>
        public const string LicenseServerValidateUrl =
            "https://licensing.example/Plugins/LicenseServer/Validate";

        /// <summary>
        /// Days a cached online-validation verdict is trusted.
        /// </summary>
        public const int OnlineValidationWindowDays = 7;

        /// <summary>Hours between cached-verdict refreshes (plus up to an hour of jitter).</summary>
        public const int OnlineValidationRefreshHours = 24;

        /// <summary>Days a verified NotFound verdict must persist, with no other answer in between.</summary>
        public const int OnlineNotFoundPersistenceDays = 14;

        /// <summary>Per-attempt timeout for the license POST.</summary>
        public const int OnlineValidationTimeoutSeconds = 8;

        /// <summary>Named HttpClient for the license heartbeat.</summary>
        public const string HeartbeatHttpClientName = "sales-commissions-license-heartbeat";

        /// <summary>
        /// Whether license enforcement (and with it the online heartbeat) is active.
        /// </summary>
        public static bool EnforcementOn => true;

        /// <summary>
        /// Standard Base64 of the baked-in P-256 SubjectPublicKeyInfo: the build-injected production key when
        /// present (empty string treated as not injected), else the test key.
        /// </summary>
        public static string EmbeddedPublicKeyBase64 =>
            !string.IsNullOrEmpty(BuildInjectedPublicKeyBase64)
                ? BuildInjectedPublicKeyBase64!
                : TestPublicKeyBase64;
    }
}
