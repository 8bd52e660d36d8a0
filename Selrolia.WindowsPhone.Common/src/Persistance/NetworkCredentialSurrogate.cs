/*
 * Lets protobuf-net store a NetworkCredential by converting it both ways through implicit
 * operators. The username and password are encrypted with DPAPI via ProtectedData before they are
 * written as byte fields. Reading reverses this with Unprotect and UTF-8 decoding, and any failure
 * yields a null credential rather than an exception.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ProtoBuf;

namespace Selrolia.WindowsPhone.Persistance
{
    /// <summary>
    /// Field numbers 1 and 2 are the wire identity, so changing them breaks reading stored data.
    /// </summary>
    [ProtoContract]
    public class NetworkCredentialSurrogate
    {
        [ProtoMember(1)]
        public byte[] Username { get; set; }

        [ProtoMember(2)]
        public byte[] Password { get; set; }

        public static implicit operator NetworkCredential(NetworkCredentialSurrogate value)
        {
            // A null surrogate maps to a null credential, so missing data stays missing.
            if (value == null) return null;

            // Unprotect throws if the bytes can't be decrypted, e.g. data protected elsewhere; the
            // catch turns that into null, so callers must handle a null credential.
            try
            {
                return new NetworkCredential(
                    Decrypt(value.Username),
                    Decrypt(value.Password));
            }
            catch (Exception)
            {
                // DPAPI decryption likely failed.
                return null;
            }
        }

        public static implicit operator NetworkCredentialSurrogate(NetworkCredential value)
        {
            // A null credential maps to a null surrogate, the inverse of the conversion above.
            if (value == null) return null;

            // The username is always encrypted; a null UserName reaches Encoding.GetBytes, which
            // throws ArgumentNullException.
            var surrogate = new NetworkCredentialSurrogate()
                {
                    Username = Encrypt(value.UserName),
                };

            // A null or empty password leaves Password null, so reading it back gives a credential
            // whose password comes from Decrypt(null), which is null.
            if (!string.IsNullOrEmpty(value.Password))
            {
                surrogate.Password = Encrypt(value.Password);
            }

            return surrogate;
        }

        private static string Decrypt(byte[] bytes)
        {
            // Null bytes, from an omitted password, decode to null instead of reaching Unprotect.
            if (bytes == null) return null;

            // Passing null entropy means decryption needs only the protected bytes, matching
            // Encrypt below.
            var unprotectedBytes = ProtectedData.Unprotect(bytes, null);
            return Encoding.UTF8.GetString(unprotectedBytes, 0, unprotectedBytes.Length);
        }

        private static byte[] Encrypt(string value)
        {
            // UTF-8 here must match the decoding in Decrypt so that text round-trips unchanged.
            var bytes = Encoding.UTF8.GetBytes(value);
            return ProtectedData.Protect(bytes, null);
        }
    }
}
