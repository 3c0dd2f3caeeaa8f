/*
 * Checks and stores offline license keys of the form MRL1.payload.signature, where both parts are
 * unpadded URL-safe Base64. Verify checks the size limits, the RSA SHA-256 signature against an
 * embedded or supplied public key, and then the JSON fields, and returns a LicenseRecord. Activate
 * strips whitespace from a key and verifies it before saving it under the profile folder,
 * encrypted with DPAPI for the current user plus fixed entropy. Load decrypts the saved key and
 * runs the full Verify again, so an expired or tampered stored key fails just as a pasted one
 * would.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTix {
  /// <summary>
  /// Holds the checked fields as strings; IssuedAt is normalized to universal "u" format, while
  /// ExpiresAt keeps the raw text, or null when the key has no expiry.
  /// </summary>
  internal sealed class LicenseRecord {
    public string Email;
    public string Id;
    public string Edition;
    public string Kind;
    public string IssuedAt;
    public string ExpiresAt;
  }

  internal static class LocalLicense {
    internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lorrenia/offline-license/v1");
    /// <summary>
    /// PersistKeyInCsp is false, so the public key loaded for a check is not kept in the key
    /// container.
    /// </summary>
    internal static RSACryptoServiceProvider Rsa() { return new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false }; }
    internal static string PublicKey() {
      using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorrenia.LicensePublicKey")) {
        if (s == null) throw new InvalidOperationException("License verification is not configured in this build.");
        using (var r = new StreamReader(s)) return r.ReadToEnd();
      }
    }
    internal static bool EmailValid(string email) {
      try { return !string.IsNullOrWhiteSpace(email) && email.Length <= 254 && !email.Any(char.IsControl) && new MailAddress(email).Address.Equals(email, StringComparison.OrdinalIgnoreCase); }
      catch { return false; }
    }
    internal static string Encode(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// Reverses Encode and accepts only letters, digits, '-' and '_'. Padding is restored to a
    /// multiple of four: a 6-character value gives (6+3)/4*4 = 8, so two '=' are added.
    /// </summary>
    internal static byte[] Decode(string value) {
      if (value.Length == 0 || value.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) throw new FormatException("The license key format is invalid.");
      var s = value.Replace('-', '+').Replace('_', '/');
      return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }
    internal static LicenseRecord Verify(string token, string publicKey = null) {
      // The size caps run before decoding and signature work, which limits the cost of oversized
      // input.
      if (token == null || token.Length > 16*1024) throw new FormatException("The license key is too large.");
      var parts = token.Split('.');
      if (parts.Length != 3 || parts[0] != "MRL1") throw new FormatException("Enter a Lorrenia license key beginning with MRL1.");
      var payload = Decode(parts[1]); var signature = Decode(parts[2]);
      if (payload.Length > 8*1024 || signature.Length > 512) throw new FormatException("The license key is not valid.");
      using (var rsa = Rsa()) {
        rsa.FromXmlString(publicKey ?? PublicKey());
        // The signature is checked before the payload is parsed, so unsigned JSON never reaches
        // the field checks.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("This license key could not be verified. Check the complete key and try again.");
      }
      var json = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
      // Returns null for missing or null fields and converts other values with the invariant
      // culture.
      Func<string,string> val = k => json.ContainsKey(k) && json[k] != null ? Convert.ToString(json[k], System.Globalization.CultureInfo.InvariantCulture) : null;
      if (!json.ContainsKey("version") || Convert.ToInt32(json["version"]) != 1 || val("product") != "lorrenia" || val("kind") != "lifetime" || val("edition") != "personal") throw new FormatException("This license is not supported by this Lorrenia build.");
      Guid id; if (!Guid.TryParse(val("licenseId"), out id) || !EmailValid(val("email"))) throw new FormatException("The license details are incomplete.");
      DateTimeOffset issued;
      // A five-minute allowance covers small clock differences for issue dates set slightly in the
      // future.
      if (!DateTimeOffset.TryParse(val("issuedAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out issued) || issued > DateTimeOffset.UtcNow.AddMinutes(5)) throw new FormatException("The license issue date is invalid. Check your computer's date.");
      string expiresRaw = val("expiresAt");
      // A missing or empty expiresAt means the license does not expire.
      if (!string.IsNullOrEmpty(expiresRaw)) {
        DateTimeOffset expires;
        if (!DateTimeOffset.TryParse(expiresRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out expires) || expires <= DateTimeOffset.UtcNow) throw new FormatException("This license has expired.");
      }
      return new LicenseRecord { Email = val("email"), Id = id.ToString(), Edition = val("edition"), Kind = val("kind"), IssuedAt = issued.ToString("u"), ExpiresAt = expiresRaw };
    }
    internal static string StorageFile(string profile) { return Path.Combine(profile, "license.dat"); }
    internal static LicenseRecord Load(string profile, string publicKey = null) {
      var file = StorageFile(profile); if (!File.Exists(file)) return null;
      if (new FileInfo(file).Length > 32*1024) throw new FormatException("Stored activation is damaged. Activate again using your original key.");
      // Only the same Windows user with the same entropy can decrypt the file; otherwise Unprotect
      // throws.
      var raw = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
      return Verify(Encoding.UTF8.GetString(raw), publicKey);
    }
    internal static LicenseRecord Activate(string profile, string token, string publicKey = null) {
      // Removes spaces and line breaks that copying a key can add, and the same cleaned text is
      // stored.
      token = new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());
      var record = Verify(token, publicKey); Directory.CreateDirectory(profile);
      var file = StorageFile(profile); var tmp = file + ".tmp";
      // Writing to a temporary file first means the existing license.dat is replaced only after
      // the new content has been fully written.
      File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
      // The finally block removes a leftover temporary file if Replace or Move fails.
      try { if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); }
      finally { if (File.Exists(tmp)) File.Delete(tmp); }
      return record;
    }
  }
}
