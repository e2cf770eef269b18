/*
 * Tests licence key parsing, verification against a server, and the limitation flags.
 * FakeLicenceServer wraps a local HTTP server that logs each request and answers every one with
 * the same JSON body. That lets a test check both the result code and whether any request was
 * sent. Licence texts that fail local checks, whether from an offline file or for another product,
 * version or status, must be refused while the request log stays empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FBUtils;
using Newtonsoft.Json;
using PrideVex;
using PrideVex.Tests;
using Xunit;

namespace FBShared.Tests
{
    /// <summary>A licence server stand-in on 127.0.0.1 that answers every request with one refusing reply.</summary>
    sealed class FakeLicenceServer : IDisposable
    {
        readonly FakeServer server;
        /// <summary>
        /// Each log entry starts with the request line and includes the body, as the assertions
        /// match both in one entry.
        /// </summary>
        public List<string> Requests => server.Log;
        /// <summary>
        /// The trailing slash is trimmed so that appending a path beginning with a slash, such as
        /// the /api/licence/getlicence seen in the log, does not double it.
        /// </summary>
        public string Url => server.Url.TrimEnd('/');

        public FakeLicenceServer(string reply)
        {
            // Every reply is status 200 with a JSON content type, whatever the request, so only
            // the body decides the outcome.
            server = new FakeServer((request, body, headers) => { headers["Content-Type"] = "application/json"; return (200, reply); });
        }

        public void Dispose() { server.Dispose(); }
    }

    public class LicenceTests
    {
        const string Product = "Flashback Express", Version = "7", Lang = "English";

        // A licence as the server would send it, but with a signature that is not the server's.
        static LicenceData Licence(string product, string version, string status, string expiredOn) => new LicenceData
        {
            Product = new RegSysProductInfo { Name = product, Version = version, Language = Lang },
            LicenceInfo = new MainLicenceInfo { Key = "ABCD-EFGH-IJKL-MNOP", Mode = "FULL", Status = status, IssuedOn = new DateTime(2025, 1, 1), ExpiredOn = expiredOn },
            Signature = Convert.ToBase64String(new byte[128])
        };

        [Fact]
        public void KeyRefusedByServerIsInvalid()
        {
            // A key of 15 letters is rejected; spaces are accepted in place of dashes, the key
            // comes back upper-case with dashes, and a plain key is not treated as offline.
            Assert.False(CDSLicense.CheckLicense("abcd-efgh-ijkl-mno", out _, out _));
            Assert.True(CDSLicense.CheckLicense("abcd efgh-ijkl mnop", out string key, out bool offline));
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", key);
            Assert.False(offline);

            using (var server = new FakeLicenceServer("{\"Result\":2}"))
            {
                // A reply with Result 2 gives Invalid and no licence data, after exactly one POST
                // that carries the normalized key.
                var res = CDSLicense.CheckLicenseOnServer(server.Url, key, false, Product, Version, Lang, out LicenceData data, out _, out _);
                Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, res);
                Assert.Null(data);
                Assert.Single(server.Requests);
                Assert.StartsWith("POST /api/licence/getlicence ", server.Requests[0]);
                Assert.Contains("\"LicenceKey\":\"ABCD-EFGH-IJKL-MNOP\"", server.Requests[0]);
            }
        }

        [Fact]
        public void KeyWithoutServerReplyIsConnectionProblem()
        {
            string url;
            // The server is disposed as soon as its URL is taken, so the call finds nothing
            // listening and must report ConnectionProblem, not Invalid.
            using (var server = new FakeLicenceServer("")) url = server.Url;
            var res = CDSLicense.CheckLicenseOnServer(url, "ABCD-EFGH-IJKL-MNOP", false, Product, Version, Lang, out _, out _, out _);
            Assert.Equal(CDSLicense.VerifyLicenseResult.ConnectionProblem, res);
        }

        [Fact]
        public void OfflineLicenceFileThatDoesNotVerifyIsRefusedBeforeAskingServer()
        {
            string json = JsonConvert.SerializeObject(Licence(Product, Version, "VALID", "Never"));
            // An offline licence file is the licence JSON as UTF-16 bytes in Base64 between ####
            // lines with CRLF endings; CheckLicense recognizes this form, sets offline and returns
            // the decoded JSON.
            string file = "####\r\n" + Convert.ToBase64String(Encoding.Unicode.GetBytes(json)) + "\r\n####\r\n";
            Assert.True(CDSLicense.CheckLicense(file, out string text, out bool offline));
            Assert.True(offline);
            Assert.Equal(json, text);

            using (var server = new FakeLicenceServer("{\"Result\":2}"))
            {
                // The offline text does not verify, so Invalid comes back while the request log
                // stays empty.
                var res = CDSLicense.CheckLicenseOnServer(server.Url, text, true, Product, Version, Lang, out _, out _, out _);
                Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, res);
                Assert.Empty(server.Requests);
            }
        }

        [Theory]
        [InlineData("Other Product", Version, "VALID", "Never")]
        [InlineData(Product, "6", "VALID", "Never")]
        [InlineData(Product, Version, "EXPIRED", "2024-01-01")]
        public void LicenceForOtherProductVersionOrExpiredIsRefused(string product, string version, string status, string expiredOn)
        {
            // Each row changes what must match: the product name, the version, or the status
            // together with a past expiry; VerifyLicense then reports Invalid and leaves the
            // status Unknown.
            var licence = Licence(product, version, status, expiredOn);
            string text = JsonConvert.SerializeObject(licence);
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.VerifyLicense(licence, text, Product, Version, Lang, out RegSysLicenceStatus licenceStatus));
            Assert.Equal(RegSysLicenceStatus.Unknown, licenceStatus);

            using (var server = new FakeLicenceServer("{\"Result\":2}"))
            {
                var res = CDSLicense.CheckLicenseOnServer(server.Url, text, true, Product, Version, Lang, out _, out _, out _);
                Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, res);
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void OnlyValidAndBetaLicencesAreNotLimited()
        {
            // These statics are shared across the process, so the test sets everything it reads:
            // details cleared first, then each status in turn.
            FBCommon.LicenseDetails = null;
            FBCommon.LicenseStatus = RegSysLicenceStatus.Valid;
            Assert.False(FBCommon.IsLicenseLimited);
            Assert.False(FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.ScheduleRecording));

            // ValidGuest counts as limited both in general and for scheduled recording, and
            // Unknown does too.
            FBCommon.LicenseStatus = RegSysLicenceStatus.ValidGuest;
            Assert.True(FBCommon.IsLicenseLimited);
            Assert.True(FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.ScheduleRecording));

            FBCommon.LicenseStatus = RegSysLicenceStatus.Unknown;
            Assert.True(FBCommon.IsLicenseLimited);
        }
    }
}
