/*
 * One test for each job of LocalLicense, then the rules they rest on. Valid keys are signed here
 * with throwaway RSA pairs whose public halves are handed in through the publicKey parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SeldeTix {
  public sealed class LocalLicenseTests : IDisposable {
    /// <summary>
    /// One 2048-bit pair is shared by every test; ToXmlString(false) exports only its public half,
    /// which is what the tests pass as publicKey.
    /// </summary>
    static readonly RSACryptoServiceProvider Pair = new RSACryptoServiceProvider(2048);
    static readonly string PublicKey = Pair.ToXmlString(false);
    const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own unused temp folder, and
    /// Dispose removes it if the test created it.
    /// </summary>
    readonly string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public void Dispose() { if (Directory.Exists(profile)) Directory.Delete(profile, true); }

    /// <summary>
    /// Builds the payload with one field set to raw JSON, or removed when value is null.
    /// </summary>
    static string Json(string field = null, string value = null) {
      // The values are raw JSON fragments, so strings carry their own quotes and version stays a
      // bare number.
      var fields = new Dictionary<string, string> {
        { "version", "1" }, { "product", "\"lorrenia\"" }, { "kind", "\"lifetime\"" }, { "edition", "\"personal\"" },
        { "licenseId", "\"" + Id + "\"" }, { "email", "\"ann@example.com\"" },
        { "issuedAt", "\"2024-05-06T10:00:00+02:00\"" }, { "expiresAt", "\"2099-01-01T00:00:00Z\"" } };
      // With no field the default payload is returned; a null value deletes the field so tests can
      // check missing fields.
      if (field != null) { if (value == null) fields.Remove(field); else fields[field] = value; }
      return "{" + string.Join(",", fields.Select(f => "\"" + f.Key + "\":" + f.Value)) + "}";
    }
    static string Key(string json, RSACryptoServiceProvider pair = null) {
      var payload = Encoding.UTF8.GetBytes(json);
      // A key is "MRL1.", the encoded payload bytes, a dot and the encoded SHA-256 RSA signature
      // of those exact bytes; pair lets a test sign with a different key.
      return "MRL1." + LocalLicense.Encode(payload) + "." + LocalLicense.Encode((pair ?? Pair).SignData(payload, "SHA256"));
    }

    [Fact]
    public void Verify_ReturnsTheRecordOfAGoodKey() {
      var record = LocalLicense.Verify(Key(Json()), PublicKey);
      // The expected issue date shows conversion to UTC: 10:00 at +02:00 becomes 08:00Z, while the
      // expiry string comes back unchanged.
      Assert.Equal(new[] { "ann@example.com", Id, "personal", "lifetime", "2024-05-06 08:00:00Z", "2099-01-01T00:00:00Z" },
        new[] { record.Email, record.Id, record.Edition, record.Kind, record.IssuedAt, record.ExpiresAt });
    }

    [Fact]
    public void Verify_RefusesKeysOfTheWrongFormOrSize() {
      // A wrong prefix and a missing third segment both get the same message.
      foreach (var key in new[] { "MRL2.abc.def", "MRL1.abc" })
        Assert.Contains("beginning with MRL1", Assert.Throws<FormatException>(() => LocalLicense.Verify(key, PublicKey)).Message);
      Assert.Contains("format is invalid", Assert.Throws<FormatException>(() => LocalLicense.Verify("MRL1.ab+c.def", PublicKey)).Message);
      // This string has no MRL1 prefix yet must be refused as too large, so the length limit of 16
      // KiB is checked before the form.
      Assert.Contains("too large", Assert.Throws<FormatException>(() => LocalLicense.Verify(new string('A', 16*1024 + 1), PublicKey)).Message);
      // The form is right, but the payload decodes to 8 KiB plus one byte, so it is refused as not
      // valid.
      var oversize = "MRL1." + LocalLicense.Encode(new byte[8*1024 + 1]) + ".AAAA";
      Assert.Contains("not valid", Assert.Throws<FormatException>(() => LocalLicense.Verify(oversize, PublicKey)).Message);
    }

    [Fact]
    public void Verify_RefusesSignaturesThatDoNotMatchAStrongKey() {
      var parts = Key(Json()).Split('.');
      // The original signature is kept while the payload's email changes, so the signature no
      // longer matches.
      var changed = parts[0] + "." + LocalLicense.Encode(Encoding.UTF8.GetBytes(Json("email", "\"bob@example.com\""))) + "." + parts[2];
      using (var other = new RSACryptoServiceProvider(2048))
      using (var weak = new RSACryptoServiceProvider(1024)) {
        Action<string, string> refused = (key, publicKey) => Assert.Contains("could not be verified", Assert.ThrowsAny<CryptographicException>(() => LocalLicense.Verify(key, publicKey)).Message);
        // Three refusals: an altered payload, the wrong public key, and a correctly matching
        // signature made with a 1024-bit key, which is too weak to be accepted.
        refused(changed, PublicKey);
        refused(Key(Json()), other.ToXmlString(false));
        refused(Key(Json(), weak), weak.ToXmlString(false));
      }
    }

    [Fact]
    public void Verify_WithoutPublicKey_ChecksAgainstTheEmbeddedKeyAndRefuses() {
      // Without publicKey the embedded key is used, and a signature from the throwaway pair must
      // fail against it.
      Assert.Contains("could not be verified", Assert.ThrowsAny<CryptographicException>(() => LocalLicense.Verify(Key(Json()))).Message);
    }

    /// <summary>
    /// In values, {0} stands for ten minutes ahead, {1} for a minute ago and {2} for four minutes
    /// ahead. A null message means the key is accepted.
    /// </summary>
    [Theory]
    [InlineData("version", "2", "not supported")]
    [InlineData("version", null, "not supported")]
    [InlineData("product", "\"other\"", "not supported")]
    [InlineData("kind", "\"subscription\"", "not supported")]
    [InlineData("edition", "\"team\"", "not supported")]
    [InlineData("licenseId", "\"12345\"", "incomplete")]
    [InlineData("email", "\"ann at example.com\"", "incomplete")]
    [InlineData("issuedAt", "\"{0}\"", "issue date is invalid")]
    [InlineData("issuedAt", "\"soon\"", "issue date is invalid")]
    [InlineData("issuedAt", "\"{2}\"", null)]
    [InlineData("expiresAt", "\"{1}\"", "expired")]
    [InlineData("expiresAt", null, null)]
    [InlineData("expiresAt", "\"\"", null)]
    public void Verify_AppliesTheFieldRules(string field, string value, string message) {
      var now = DateTimeOffset.UtcNow;
      // Values with no placeholders pass through unchanged. The cases show that an issue date four
      // minutes ahead is allowed, ten minutes ahead is refused, and one minute past expiry is
      // refused.
      if (value != null) value = string.Format(value, now.AddMinutes(10).ToString("o"), now.AddMinutes(-1).ToString("o"), now.AddMinutes(4).ToString("o"));
      var key = Key(Json(field, value));
      if (message == null) Assert.Equal("ann@example.com", LocalLicense.Verify(key, PublicKey).Email);
      else Assert.Contains(message, Assert.Throws<FormatException>(() => LocalLicense.Verify(key, PublicKey)).Message);
    }

    [Fact]
    public void Activate_StoresTheCleanedKeyAndReplacesItOnlyWithAGoodOne() {
      var first = Key(Json());
      // The key is wrapped in spaces and has a line break inserted at index 20, so Activate must
      // strip whitespace before verifying.
      Assert.Equal("ann@example.com", LocalLicense.Activate(profile, " " + first.Insert(20, "\r\n ") + "\n", PublicKey).Email);
      Assert.Equal("ann@example.com", LocalLicense.Load(profile, PublicKey).Email);
      LocalLicense.Activate(profile, Key(Json("email", "\"bob@example.com\"")), PublicKey);
      // After the key is replaced, no ".tmp" file is left beside the storage file.
      Assert.False(File.Exists(LocalLicense.StorageFile(profile) + ".tmp"));
      Assert.Equal("bob@example.com", LocalLicense.Load(profile, PublicKey).Email);
      // A bad key must throw and leave the stored key from the previous activation in place.
      Assert.ThrowsAny<Exception>(() => LocalLicense.Activate(profile, first.Replace("MRL1", "MRL2"), PublicKey));
      Assert.Equal("bob@example.com", LocalLicense.Load(profile, PublicKey).Email);
    }

    [Fact]
    public void Load_ReturnsNullWithoutAStoredKeyAndRefusesDamagedFiles() {
      Assert.Null(LocalLicense.Load(profile, PublicKey));
      Directory.CreateDirectory(profile);
      // A storage file of 32 KiB plus one byte is refused as damaged.
      File.WriteAllBytes(LocalLicense.StorageFile(profile), new byte[32*1024 + 1]);
      Assert.Contains("damaged", Assert.Throws<FormatException>(() => LocalLicense.Load(profile, PublicKey)).Message);
      // A valid key written raw, not through Activate, is still expected to fail with a
      // cryptographic error on Load.
      File.WriteAllBytes(LocalLicense.StorageFile(profile), Encoding.UTF8.GetBytes(Key(Json())));
      Assert.ThrowsAny<CryptographicException>(() => LocalLicense.Load(profile, PublicKey));
    }
  }
}
