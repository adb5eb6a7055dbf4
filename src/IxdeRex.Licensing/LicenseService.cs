/*
 * Issues and checks license keys tied to one machine. Generate joins serial, machine name, expiry
 * date (yyyy-MM-dd) and version with '|' and passes the text to Encrypt. Validate reverses this
 * with Decrypt, splits the four fields, compares the first with the serial from the injected
 * IMachineIdProvider, then compares the expiry with today. Encrypt and Decrypt share one Base64
 * layout, a 16-byte IV followed by AES ciphertext, and both get their key from DeriveKey.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace IxdeRex.Licensing
{
    /// <summary>Servicio de generación y validación de licencias cifradas.</summary>
    public sealed class LicenseService
    {
        // Clave y salt definidos en código (sin archivos externos)
        private const string Secret = "REPLACE_WITH_LICENSE_SECRET";
        /// <summary>
        /// Secret, Salt and Iterations must match between the build that issues keys and the one
        /// that validates them, or every existing key fails to decrypt.
        /// </summary>
        private static readonly byte[] Salt = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
        private const int Iterations = 100000;

        private readonly IMachineIdProvider _machine;

        public LicenseService(IMachineIdProvider machine) { _machine = machine; }

        /// <summary>Genera una clave de licencia cifrada (AES-256-CBC).</summary>
        public static string Generate(string serial, string machineName, DateTime expiry, string version) =>
            Encrypt($"{serial}|{machineName}|{expiry:yyyy-MM-dd}|{version}");

        /// <summary>Valida el texto cifrado pegado para este equipo.</summary>
        public LicenseCheck Validate(string encrypted)
        {
            // 1) Decodificación del contenido
            string raw;
            // Bad Base64, data of 16 bytes or fewer, or a padding error from a wrong key all throw
            // here and become Invalid carrying the exception message.
            try { raw = Decrypt(encrypted); }
            catch (Exception ex) { return new LicenseCheck(LicenseState.Invalid, "Licencia ilegible: " + ex.Message); }

            var parts = raw.Split('|');
            // A field that itself contains '|' changes the count, so such a license is rejected as
            // badly formatted.
            if (parts.Length != 4) return new LicenseCheck(LicenseState.Invalid, "Formato de licencia inválido");
            if (!DateTime.TryParse(parts[2], out var expiry))
                return new LicenseCheck(LicenseState.Invalid, "Fecha de vencimiento inválida");

            // 2) Corresponde a esta máquina
            var serial = _machine.GetSerial();

            // The comparison ignores case, so serials that differ only in letter case still match.
            if (!string.Equals(parts[0], serial, StringComparison.OrdinalIgnoreCase))
                return new LicenseCheck(LicenseState.WrongMachine, "La licencia no corresponde a este equipo");

            // 3) Fecha de vencimiento
            var days = (expiry.Date - DateTime.Today).Days;

            // Only dates are compared: a license expiring today is Valid with 0 days left, and one
            // that expired yesterday is Expired with -1.
            if (expiry.Date < DateTime.Today)
                return new LicenseCheck(LicenseState.Expired, "Licencia vencida", expiry, days);

            return new LicenseCheck(LicenseState.Valid, null, expiry, days);
        }

        /// <summary>Cifra un texto con AES-256-CBC. El resultado es Base64: [IV (16 bytes)][datos cifrados].</summary>
        public static string Encrypt(string text)
        {
            // Aes.Create defaults to CBC mode with PKCS7 padding, which Decrypt relies on with the
            // same defaults.
            using var aes = Aes.Create();
            // A new random IV on each call makes the same text encrypt to a different string every
            // time.
            aes.GenerateIV();
            aes.Key = DeriveKey(aes.IV);
            using var enc = aes.CreateEncryptor();
            var plain = Encoding.UTF8.GetBytes(text);
            var data = enc.TransformFinalBlock(plain, 0, plain.Length);
            // For example, 20 bytes of text pad to 32 bytes of ciphertext, so combined is 48 bytes
            // and the Base64 result is 64 characters.
            var combined = new byte[aes.IV.Length + data.Length];
            Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
            Buffer.BlockCopy(data, 0, combined, aes.IV.Length, data.Length);
            return Convert.ToBase64String(combined);
        }

        /// <summary>Descifra el Base64 producido por Encrypt (IV en posición 0).</summary>
        private static string Decrypt(string b64)
        {
            var combined = Convert.FromBase64String(b64);
            // At least 17 bytes are needed, 16 for the IV plus some ciphertext.
            if (combined.Length <= 16) throw new ArgumentException("Datos insuficientes");
            var iv = new byte[16];
            Buffer.BlockCopy(combined, 0, iv, 0, 16);
            var data = new byte[combined.Length - 16];
            Buffer.BlockCopy(combined, 16, data, 0, data.Length);

            using var aes = Aes.Create();
            aes.Key = DeriveKey(iv);
            aes.IV = iv;
            using var dec = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>Deriva la clave AES-256 de la semilla incorporada.</summary>
        static byte[] DeriveKey(byte[] ivSeed)
        {
            // PBKDF2 over SHA-256 runs all 100000 iterations on every Encrypt and Decrypt call.
            using var kdf = new Rfc2898DeriveBytes(Secret, Salt, Iterations, HashAlgorithmName.SHA256);
            return kdf.GetBytes(32); // 256-bit
        }
    }
}
