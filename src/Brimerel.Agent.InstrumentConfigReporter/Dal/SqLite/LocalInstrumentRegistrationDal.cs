/*
 * Keeps the instrument registration as rows of the SQLite table InstrumentRegistration, chosen by
 * Slot. Get and GetIconInstrumentRegistration read one slot each and decrypt MasterToken and
 * PrivKey through SecretProtector. EncryptAndInsert always writes slot 1. Slot 2 can only be read
 * or deleted from this class. SecretProtector loads or creates its AES key on first use and caches
 * it in a static field for the whole process.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// The instrument registration. Slot 1 is the current registration, slot 2 the legacy ("icon") one.
    /// The master token and the private key are stored AES-encrypted with a key kept in its own file beside the database.
    /// </summary>
    public class LocalInstrumentRegistrationDal : LocalDalBase, ILocalInstrumentRegistrationDal
    {
        private const int CurrentSlot = 1;
        private const int LegacySlot = 2;

        public LocalInstrumentRegistrationDal(SQLiteConnection connection) : base(connection)
        {
        }

        public LocalInstrumentRegistration Get()
        {
            return Get(CurrentSlot);
        }

        public LocalInstrumentRegistration GetIconInstrumentRegistration()
        {
            return Get(LegacySlot);
        }

        private LocalInstrumentRegistration Get(int slot)
        {
            // FirstOrDefault returns null when the slot has no row. Callers therefore see "not
            // registered" as null, not as an exception.
            return Query("SELECT * FROM InstrumentRegistration WHERE Slot = @s", r => new LocalInstrumentRegistration
            {
                DeviceId = Str(r, "DeviceId"),
                MasterTokenUnencrypted = SecretProtector.Decrypt(Str(r, "MasterToken")),
                RegisteredByUserName = Str(r, "RegisteredByUserName"),
                RegisteredByPrincipalId = Str(r, "RegisteredByPrincipalId"),
                InstrumentName = Str(r, "InstrumentName"),
                Cert = Str(r, "Cert"),
                PrivKeyUnencrypted = SecretProtector.Decrypt(Str(r, "PrivKey")),
                PubKey = Str(r, "PubKey")
            }, ("@s", slot)).FirstOrDefault();
        }

        /// <summary>
        /// Encrypts the token and the private key before writing. With INSERT OR REPLACE, a row
        /// that clashes on a unique key is replaced rather than causing the insert to fail.
        /// </summary>
        public void EncryptAndInsert(LocalInstrumentRegistration reg)
        {
            if (reg == null)
            {
                throw new ArgumentNullException(nameof(reg));
            }

            // CreatedUtc is set to Now() on every write, so it shows the last write, not the first
            // registration.
            Execute("INSERT OR REPLACE INTO InstrumentRegistration (Slot, DeviceId, MasterToken, RegisteredByUserName, RegisteredByPrincipalId, " +
                    "InstrumentName, Cert, PrivKey, PubKey, CreatedUtc) VALUES (@s, @d, @m, @u, @p, @n, @c, @k, @pk, @t)",
                ("@s", CurrentSlot), ("@d", reg.DeviceId), ("@m", SecretProtector.Encrypt(reg.MasterTokenUnencrypted)),
                ("@u", reg.RegisteredByUserName), ("@p", reg.RegisteredByPrincipalId), ("@n", reg.InstrumentName),
                ("@c", reg.Cert), ("@k", SecretProtector.Encrypt(reg.PrivKeyUnencrypted)), ("@pk", reg.PubKey), ("@t", Now()));
        }

        /// <summary>
        /// Removes only the current slot; a legacy row stays.
        /// </summary>
        public void Delete()
        {
            Execute("DELETE FROM InstrumentRegistration WHERE Slot = @s", ("@s", CurrentSlot));
        }

        public void DeleteIconInstrumentRegistration()
        {
            Execute("DELETE FROM InstrumentRegistration WHERE Slot = @s", ("@s", LegacySlot));
        }

        /// <summary>
        /// If slot 1 has no row, the UPDATE matches nothing and nothing changes.
        /// </summary>
        public void UpdateInstrumentName(string instName)
        {
            Execute("UPDATE InstrumentRegistration SET InstrumentName = @n WHERE Slot = @s", ("@n", instName), ("@s", CurrentSlot));
        }
    }

    /// <summary>AES-256 encryption of secrets at rest; the key is created on first use in ICAgentRootFolder/agent.key.</summary>
    internal static class SecretProtector
    {
        /// <summary>
        /// Marks encrypted values, so Decrypt can tell them from values stored in clear text.
        /// </summary>
        private const string Prefix = "aes:";
        private static readonly object KeyLock = new object();
        private static byte[] _key;

        private static byte[] Key
        {
            get
            {
                // The lock ensures that concurrent first uses create or read the key file only
                // once.
                lock (KeyLock)
                {
                    if (_key == null)
                    {
                        var path = SQLiteConnFactory.DatabasePath("agent.key");
                        if (File.Exists(path))
                        {
                            // The file holds the key as base64. The text is trimmed so a trailing
                            // newline does not break decoding.
                            _key = Convert.FromBase64String(File.ReadAllText(path).Trim());
                        }
                        else
                        {
                            // 32 random bytes from a cryptographic generator give a 256-bit AES
                            // key.
                            _key = new byte[32];
                            using (var rng = RandomNumberGenerator.Create())
                            {
                                rng.GetBytes(_key);
                            }

                            // Saved beside the database, since values encrypted now can only be
                            // decrypted later with this same key.
                            File.WriteAllText(path, Convert.ToBase64String(_key));
                        }
                    }

                    return _key;
                }
            }
        }

        public static string Encrypt(string plain)
        {
            // Null passes through, so optional secrets stay null in the database.
            if (plain == null)
            {
                return null;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // A new IV for each call means the same token gives a different stored text each
                // time.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var data = Encoding.UTF8.GetBytes(plain);
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    // Stored form: "aes:" + base64(16-byte IV followed by ciphertext). For
                    // example, a 5-byte token pads to one 16-byte block (CBC/PKCS7 defaults),
                    // 16+16=32 bytes become 44 base64 characters, and with the prefix the stored
                    // value is 48 characters.
                    return Prefix + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }
        }

        /// <summary>Values without the prefix were stored in clear text and are returned as they are.</summary>
        public static string Decrypt(string stored)
        {
            // The ordinal check means only the exact lower-case prefix counts as encrypted;
            // anything else is returned unchanged.
            if (stored == null || !stored.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return stored;
            }

            var bytes = Convert.FromBase64String(stored.Substring(Prefix.Length));
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // Splits the bytes in the same layout Encrypt wrote: the first 16 are the IV and
                // the rest is ciphertext.
                aes.IV = bytes.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
