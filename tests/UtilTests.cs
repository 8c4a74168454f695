/*
 * Checks Util's text, date and JSON helpers and the password hash against fixed inputs, and
 * asserts the exact strings the app sends to, or reads from, the server. Each test is
 * self-contained and touches no shared app state, so the class runs outside the "App" collection.
 */
using System;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using Newtonsoft.Json.Linq;
using PCLCrypto;
using Xunit;

namespace FensaZo.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ScanTextKeepsOnlyPrintableAscii()
        {
            // Control characters and the ampersand itself come out as decimal references, so
            // record separator 0x1E becomes &#30; and & becomes &#38;.
            Assert.Equal("[)>&#30;01&#29;A&#38;B", Util.ReplaceInvalidScanChars("[)>\u001e01\u001dA&B"));
            // The separator is given as the text backslash-t but splits on a real tab. A trailing
            // tab yields an empty last element.
            Assert.Equal(new[] { "a", "b", "" }, Util.Split("a\tb\t", "\\t"));
        }

        [Fact]
        public void ServerFilterDatesAreUtcIso()
        {
            // A local time is converted back to UTC, with milliseconds kept to three digits and a
            // Z suffix.
            var local = new DateTime(2024, 5, 1, 13, 45, 30, 250, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal("2024-05-01T13:45:30.250Z", Util.DateTimeToIsoFormat(local));
            Assert.Equal("2000-01-01T00:00:00.000Z", Util.DateTimeToIsoFormat(Util.InitialDate));
            Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0), new DateTime(2024, 5, 1, 17, 3, 0).SetTimeToMidnight());
        }

        [Fact]
        public void JsonHelpersReadServerLists()
        {
            // Null-valued properties are dropped while parsing, which is why "code" is missing
            // below.
            var json = Util.ParseJsonExcludingNulls("{\"carriers\":[{\"id\":3,\"name\":\"UPS\",\"code\":null}]}") as JObject;
            var array = (JArray)json[Util.ToPlural("carrier")];
            Assert.False(((JObject)array[0]).ContainsKey("code"));
            Assert.Equal("UPS", Util.ToString(array[0]["name"]));
            Assert.Equal("3", Util.ToString(array[0]["id"]));
            // A missing token reads as null, not as an empty string.
            Assert.Null(Util.ToString(array[0]["code"]));
            Assert.Equal("categories", Util.ToPlural("category"));
            Assert.Equal("statuses", Util.ToPlural("status"));
        }

        [Fact]
        public void PasswordHashIsSha256Hex()
        {
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Hash.GetHash("abc", HashAlgorithm.Sha256));
            // The password value, escaped quote included, becomes eight asterisks, and the rest of
            // the JSON is kept.
            Assert.Equal("{\"username\":\"ann\",\"password\":\"********\"}", Util.ObfuscatePassword("{\"username\":\"ann\",\"password\":\"s3cr\\\"et\"}"));
        }
    }
}
