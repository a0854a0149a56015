/*
 * Handles password-based PDF encryption in both directions: Open checks a password against an
 * existing /Encrypt dictionary, and Create builds a fresh dictionary for saving. Both return a
 * handler that holds the file key and separate ciphers for streams and strings. Open tries the
 * password as the owner password first, then as the user password. Revisions 2–4 derive the key
 * with MD5 and RC4; revision 5 and up use the iterated SHA-2/AES Hash. Per object, the handler
 * picks a cipher, derives an object key from the file key, object number and generation (AES-256
 * uses the file key itself), then applies RC4 or AES-CBC.
 */
namespace CydeVan.Security;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using CydeVan.IO;
using CydeVan.Objects;

/// <summary>Implements a document's encryption: PDF 1.7 standard security (algorithms 1–3,
/// RC4 40–128-bit, AES-128) and PDF 2.0 (algorithm 5, AES-256). Only password-based encryption
/// is supported.
/// </summary>
internal sealed class StandardSecurityHandler : IObjectDecryptor, IObjectEncryptor
{
    /// <summary>
    /// Which algorithm applies to strings or streams; None passes data through unchanged.
    /// </summary>
    internal enum Cipher
    {
        None,
        Rc4,
        Aes128,
        Aes256,
    }

    /// <summary>
    /// The fixed 32-byte filler used by Pad and by the /U checks; reading and writing both depend
    /// on these exact bytes.
    /// </summary>
    private static readonly byte[] Padding =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    ];
    /// <summary>
    /// File key: 5–16 bytes for RC4 and AES-128, 32 bytes for AES-256. Every object key is derived
    /// from it.
    /// </summary>
    private readonly byte[] _key;
    private readonly Cipher _streamCipher;
    private readonly Cipher _stringCipher;
    /// <summary>
    /// When false, StreamCipherFor leaves streams with /Type /Metadata unencrypted.
    /// </summary>
    private readonly bool _encryptMetadata;

    internal StandardSecurityHandler(
        byte[] key,
        Cipher streamCipher,
        Cipher stringCipher,
        bool encryptMetadata,
        int revision,
        int permissions,
        bool ownerAccess)
    {
        _key = key;
        _streamCipher = streamCipher;
        _stringCipher = stringCipher;
        _encryptMetadata = encryptMetadata;
        Revision = revision;
        Permissions = permissions;
        IsOwnerAccess = ownerAccess;
    }

    public int Revision { get; }
    public int Permissions { get; }
    /// <summary>
    /// True when the owner password matched in Open, and always true for handlers made by Create.
    /// </summary>
    public bool IsOwnerAccess { get; }

    /// <summary>Authenticates against a document's /Encrypt dictionary; accepts the owner or
    /// user password. A document encrypted with an empty user password opens without one.</summary>
    public static StandardSecurityHandler Open(PdfDictionary encrypt, PdfArray? id, string? password)
    {
        // A missing /Filter leaves filter null, which also differs from "Standard", so it is
        // rejected with an empty name.
        if (encrypt.GetName(PdfName.Filter)?.Value is var filter && filter != "Standard")
        {
            throw new PdfException($"Unsupported security handler '{filter}' (only password-based encryption is supported).");
        }

        var v = encrypt.GetInt(PdfName.V);
        var r = encrypt.GetInt(PdfName.Get("R"));
        var p = encrypt.GetInt(PdfName.P);
        var encryptMetadata = encrypt.GetBool(PdfName.EncryptMetadata, defaultValue: true);
        var o = encrypt.GetString(PdfName.Get("O"))?.Bytes ?? throw new PdfException("Encryption dictionary without /O.");
        var u = encrypt.GetString(PdfName.Get("U"))?.Bytes ?? throw new PdfException("Encryption dictionary without /U.");
        // Without an /ID array the first ID is empty, and the MD5 inputs below simply omit it.
        var id0 = id?.GetString(0)?.Bytes ?? [];
        // A null password is tried as the empty string, which lets files with an empty user
        // password open.
        var pwd = password ?? "";

        Cipher stream, strings;
        // From V 4 on, ciphers come from named crypt filters, and a missing /StmF or /StrF means
        // no encryption. Below V 4, RC4 covers everything.
        if (v >= 4)
        {
            stream = CipherFromFilter(encrypt, encrypt.GetName(PdfName.StmF)?.Value ?? "Identity");
            strings = CipherFromFilter(encrypt, encrypt.GetName(PdfName.StrF)?.Value ?? "Identity");
        }
        else
        {
            stream = strings = Cipher.Rc4;
        }

        // Revision 5 and up: Hash checks salted passwords, then AES unwraps the stored 32-byte
        // file key.
        if (r >= 5)
        {
            var oe = encrypt.GetString(PdfName.Get("OE"))?.Bytes ?? throw new PdfException("Missing /OE.");
            var ue = encrypt.GetString(PdfName.Get("UE"))?.Bytes ?? throw new PdfException("Missing /UE.");
            var pwBytes = Utf8Password(pwd);

            // PDF 2.0 (algorithms 2.A/2.B): the 256-bit key is unwrapped with a key salt.
            var uValidation = u.AsSpan(0, Math.Min(48, u.Length)).ToArray();
            // /O holds a 32-byte hash, an 8-byte validation salt at offset 32 and an 8-byte key
            // salt at offset 40. The owner hash also mixes in the first 48 bytes of /U.
            if (o.Length >= 48 && Hash(r, pwBytes, o.AsSpan(32, 8), uValidation).AsSpan().SequenceEqual(o.AsSpan(0, 32)))
            {
                var interKey = Hash(r, pwBytes, o.AsSpan(40, 8), uValidation);
                // /OE is decrypted with AES-CBC, no padding and a zero IV to give the file key.
                return new StandardSecurityHandler(AesNoPadding(interKey, oe, encrypt: false), stream, strings, encryptMetadata, r, p, ownerAccess: true);
            }

            // The user check mixes in nothing from /O; its salts sit at the same offsets within
            // /U.
            if (u.Length >= 48 && Hash(r, pwBytes, u.AsSpan(32, 8), [])
                .AsSpan().SequenceEqual(u.AsSpan(0, 32)))
            {
                var interKey = Hash(r, pwBytes, u.AsSpan(40, 8), []);
                return new StandardSecurityHandler(AesNoPadding(interKey, ue, encrypt: false), stream, strings, encryptMetadata, r, p, ownerAccess: false);
            }

            // The message depends only on whether a password was given.
            throw new PdfPasswordException(password is null ? "The document is password protected." : "Invalid password.");
        }

        // Key length in bytes. Revision 2 is fixed at 5; otherwise it is /Length bits divided by 8
        // and clamped to 5–16. For example, /Length 128 gives 16, and 256 gives 32, which clamps
        // to 16.
        var length = r == 2 ? 5 : Math.Clamp(encrypt.GetInt(PdfName.Length, 40) / 8, 5, 16);
        // AES-128 crypt filters always need a 16-byte key, whatever /Length says.
        if (v >= 4 && stream == Cipher.Aes128)
        {
            length = 16;
        }

        var pwdLatin1 = Latin1Password(pwd);
        // Treats the supplied password as the owner password to get the RC4 key that guards /O.
        var ownerKey = OwnerRc4Key(pwdLatin1, r, length);

        // Owner key: the owner password unlocks the encoded user password.
        var userPassword = o.AsSpan(0, Math.Min(32, o.Length)).ToArray();
        if (r == 2)
        {
            userPassword = Rc4.Apply(ownerKey, userPassword);
        }
        else
        {
            // Undoes the writer's 20 RC4 passes in reverse order, i from 19 down to 0, each with
            // the key XORed by i. The i = 0 pass uses the plain key.
            for (var i = 19; i >= 0; i--)
            {
                userPassword = Rc4.Apply(XorKey(ownerKey, i), userPassword);
            }
        }

        // If the user password recovered from /O validates /U, the supplied password was the
        // owner's.
        var key = ComputeKey(userPassword, o, p, id0, r, length, encryptMetadata);
        if (CheckUserKey(key, u, id0, r))
        {
            return new StandardSecurityHandler(key, stream, strings, encryptMetadata, r, p, ownerAccess: true);
        }

        // Otherwise the supplied password itself is tried as the user password.
        var userKey = ComputeKey(pwdLatin1, o, p, id0, r, length, encryptMetadata);
        if (CheckUserKey(userKey, u, id0, r))
        {
            return new StandardSecurityHandler(userKey, stream, strings, encryptMetadata, r, p, ownerAccess: false);
        }

        throw new PdfPasswordException(password is null ? "The document is password protected." : "Invalid password.");
    }

    /// <summary>
    /// Looks up /CF/&lt;name&gt;/CFM. Identity and None give no encryption, and any other or
    /// missing method falls back to RC4.
    /// </summary>
    internal static Cipher CipherFromFilter(PdfDictionary encrypt, string name)
    {
        if (name == "Identity")
        {
            return Cipher.None;
        }

        var method = encrypt.GetDictionary(PdfName.CF)?.GetDictionary(PdfName.Get(name))?.GetName(PdfName.CFM)?.Value;
        return method switch
        {
            "AESV2" => Cipher.Aes128,
            "AESV3" => Cipher.Aes256,
            "V2" => Cipher.Rc4,
            "None" => Cipher.None,
            _ => Cipher.Rc4,
        };
    }

    /// <summary>Derives an encrypting handler plus the /Encrypt dictionary to write on save,
    /// using AES-256, AES-128 or 128-bit RC4 as the options request.</summary>
    public static (StandardSecurityHandler Handler, PdfDictionary Encrypt) Create(PdfEncryptionOptions options, byte[] id0)
    {
        // Readers and writers must agree on the permission bits (print, extract, …).
        var permissions = unchecked((int)0xFFFFF0C0) | (int)options.Permissions;
        // Without an owner password, a random 24-byte Base64 string is used, and it is never
        // returned to the caller.
        var owner = string.IsNullOrEmpty(options.OwnerPassword) ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) : options.OwnerPassword;

        var encrypt = new PdfDictionary();
        encrypt[PdfName.Filter] = PdfName.Get("Standard");
        encrypt.Set(PdfName.P, permissions);
        // Written only when false, since Open defaults /EncryptMetadata to true.
        if (!options.EncryptMetadata)
        {
            encrypt.Set(PdfName.EncryptMetadata, false);
        }

        if (options.Algorithm == PdfEncryptionAlgorithm.Aes256)
        {
            // PDF 2.0 algorithm 2.B: a random 32-byte key, salted passwords, AES unwrapping.
            var key = RandomNumberGenerator.GetBytes(32);
            // Both passwords use the UTF-8 form, matching Open's revision 5+ path.
            var userPass = Utf8Password(options.UserPassword);
            var ownerPass = Utf8Password(owner);

            // Builds a 48-byte entry: a 32-byte Hash of the password, a fresh validation salt and
            // any extra bytes, followed by that validation salt and the given key salt.
            byte[] U(byte[] password, byte[] keySalt, byte[]? extra = null)
            {
                var valSalt = RandomNumberGenerator.GetBytes(8);
                var hash = Hash(6, password, valSalt, extra ?? []);
                return [.. hash, .. valSalt, .. keySalt];
            }

            var uKeySalt = RandomNumberGenerator.GetBytes(8);
            var u = U(userPass, uKeySalt);
            // /UE wraps the random file key under the Hash of the user password and its key salt,
            // which is what Open unwraps at the user branch.
            var ue = AesNoPadding(Hash(6, userPass, uKeySalt, []), key, encrypt: true);

            var oKeySalt = RandomNumberGenerator.GetBytes(8);
            var oValSalt = RandomNumberGenerator.GetBytes(8);
            // /O is assembled by hand because its hashes mix in the full 48-byte /U, so /U must
            // exist first.
            var o = new byte[48];
            Hash(6, ownerPass, oValSalt, u).CopyTo(o, 0);
            oValSalt.CopyTo(o, 32);
            oKeySalt.CopyTo(o, 40);
            var oe = AesNoPadding(Hash(6, ownerPass, oKeySalt, u), key, encrypt: true);

            // /Perms: the permission bits, encrypted with the key (used by 2.0 to detect tampering).
            var perms = new byte[16];
            // /Perms block layout: P as 4 little-endian bytes, then four 0xFF bytes, 'T' or 'F'
            // for EncryptMetadata, then "adb", then 4 random bytes.
            BinaryPrimitives.WriteInt32LittleEndian(perms.AsSpan(), permissions);
            perms[4] = perms[5] = perms[6] = 255;
            perms[7] = 255;
            perms[8] = (byte)(options.EncryptMetadata ? 'T' : 'F');
            perms[9] = (byte)'a';
            perms[10] = (byte)'d';
            perms[11] = (byte)'b';
            RandomNumberGenerator.GetBytes(4).CopyTo(perms, 12);
            using var aes = Aes.Create();
            aes.Key = key;
            // One 16-byte block encrypted in ECB mode with the file key and no padding.
            var perms16 = aes.EncryptEcb(perms, PaddingMode.None);

            encrypt.Set(PdfName.V, 5);
            encrypt.Set(PdfName.Get("R"), 6);
            encrypt.Set(PdfName.Length, 256);
            encrypt[PdfName.Get("O")] = new PdfString(o, hex: true);
            encrypt[PdfName.Get("U")] = new PdfString(u, hex: true);
            encrypt[PdfName.Get("OE")] = new PdfString(oe, hex: true);
            encrypt[PdfName.Get("UE")] = new PdfString(ue, hex: true);
            encrypt[PdfName.Perms] = new PdfString(perms16, hex: true);
            AddCryptFilter(encrypt, "AESV3", 32);
            // Revision 6 handler, with AES-256 for both streams and strings.
            return (new StandardSecurityHandler(key, Cipher.Aes256, Cipher.Aes256, options.EncryptMetadata, 6, permissions, ownerAccess: true), encrypt);
        }

        var aes128 = options.Algorithm == PdfEncryptionAlgorithm.Aes128;
        // Unencrypted metadata needs revision 4 (crypt filters); revision 3 readers decrypt every stream.
        var r = aes128 || !options.EncryptMetadata ? 4 : 3;
        // Revisions 3 and 4 use Latin-1 password bytes, as Open does.
        var pwd = Latin1Password(owner);
        var userPwd = Latin1Password(options.UserPassword);

        var ownerKey = OwnerRc4Key(pwd, r, 16);
        // /O is the padded user password RC4-encrypted with the owner key, then 19 more passes
        // with the key XORed by 1 to 19. Open reverses this from 19 down to 0.
        var oValue = Rc4.Apply(ownerKey, Pad(userPwd));
        for (var i = 1; i <= 19; i++)
        {
            oValue = Rc4.Apply(XorKey(ownerKey, i), oValue);
        }

        // The file key hashes the finished /O, so /O has to be computed before it.
        var encryptionKey = ComputeKey(userPwd, oValue, permissions, id0, r, 16, options.EncryptMetadata);
        byte[] uValue;
        {
            // /U (R3/R4): the padding hashed with the ID, RC4-encrypted 20 times, filled up to 32 bytes.
            var hash = MD5.HashData([.. Padding, .. id0]);
            // Same 20-pass chain that CheckUserKey recomputes when opening.
            var rc4 = Rc4.Apply(encryptionKey, hash);
            for (var i = 1; i <= 19; i++) rc4 = Rc4.Apply(XorKey(encryptionKey, i), rc4);
            // Sixteen zero bytes pad /U to 32; CheckUserKey compares only the first 16.
            uValue = [.. rc4, .. new byte[16]];
        }

        // Revision 4 declares V 4 with crypt filters; revision 3 declares V 2.
        encrypt.Set(PdfName.V, r == 4 ? 4 : 2);
        encrypt.Set(PdfName.Get("R"), r);
        encrypt.Set(PdfName.Length, 128);
        encrypt[PdfName.Get("O")] = new PdfString(oValue, hex: true);
        encrypt[PdfName.Get("U")] = new PdfString(uValue, hex: true);
        // Only revision 4 gets /CF, /StmF and /StrF; revision 3 relies on V 2's implicit RC4.
        if (r == 4)
        {
            AddCryptFilter(encrypt, aes128 ? "AESV2" : "V2", 16);
        }

        var cipher = aes128 ? Cipher.Aes128 : Cipher.Rc4;
        return (new StandardSecurityHandler(encryptionKey, cipher, cipher, options.EncryptMetadata, r, permissions, ownerAccess: true), encrypt);
    }

    /// <summary>
    /// Installs a single StdCF filter used for both streams and strings; length is in bytes (16 or
    /// 32).
    /// </summary>
    private static void AddCryptFilter(PdfDictionary dict, string cfm, int length)
    {
        var filter = new PdfDictionary
        {
            [PdfName.CFM] = PdfName.Get(cfm),
            [PdfName.Get("AuthEvent")] = PdfName.Get("DocOpen"),
        };
        filter.Set(PdfName.Length, length);
        dict[PdfName.CF] = new PdfDictionary { [PdfName.StdCF] = filter };
        dict[PdfName.StmF] = PdfName.StdCF;
        dict[PdfName.StrF] = PdfName.StdCF;
    }

    /// <summary>
    /// Truncates to 32 bytes and fills the rest from the start of Padding. A 5-byte password keeps
    /// its 5 bytes plus the first 27 filler bytes; an empty password becomes the filler alone.
    /// </summary>
    private static byte[] Pad(byte[] password)
    {
        var buffer = new byte[32];
        var n = Math.Min(32, password.Length);
        password.AsSpan(0, n).CopyTo(buffer);
        Padding.AsSpan(0, 32 - n).CopyTo(buffer.AsSpan(n));
        return buffer;
    }

    private static byte[] Latin1Password(string password) => Encoding.Latin1.GetBytes(password);

    // PDF 2.0 (§7.6.4.3.3): strings are UTF-8, NFKC-normalised, truncated to 127 bytes.
    private static byte[] Utf8Password(string password)
    {
        // NFKC normalisation runs before encoding, so equivalent Unicode spellings give the same
        // bytes.
        var bytes = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC));
        return bytes.Length <= 127 ? bytes : bytes[..127];
    }

    /// <summary>
    /// MD5 over the padded password, the first 32 bytes of /O, P as 4 little-endian bytes and the
    /// first ID. Four 0xFF bytes are added for revision 4+ when metadata is clear.
    /// </summary>
    private static byte[] ComputeKey(byte[] password, byte[] o, int p, byte[] id0, int r, int length, bool encryptMetadata)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(Pad(password));
        md5.AppendData(o.AsSpan(0, Math.Min(32, o.Length)));
        Span<byte> p4 = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(p4, p);
        md5.AppendData(p4);
        md5.AppendData(id0);
        if (r >= 4 && !encryptMetadata)
        {
            md5.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
        }

        var hash = md5.GetHashAndReset();
        if (r >= 3)
        {
            // Revision 3 and up rehash 50 times, each time over only the first length bytes. With
            // length 5, every round hashes 5 bytes.
            for (var i = 0; i < 50; i++)
            {
                hash = MD5.HashData(hash.AsSpan(0, length));
            }
        }

        return hash.AsSpan(0, length).ToArray();
    }

    /// <summary>
    /// Unlike ComputeKey, the 50 rehashes use the full 16-byte digest. Revision 2 always returns 5
    /// bytes, whatever length is passed.
    /// </summary>
    private static byte[] OwnerRc4Key(byte[] ownerPassword, int r, int length)
    {
        var hash = MD5.HashData(Pad(ownerPassword));
        if (r >= 3)
        {
            for (var i = 0; i < 50; i++)
            {
                hash = MD5.HashData(hash);
            }
        }

        return hash.AsSpan(0, r == 2 ? 5 : length).ToArray();
    }

    private static bool CheckUserKey(byte[] key, byte[] u, byte[] id0, int r)
    {
        // Revision 2: /U is the filler RC4-encrypted with the key, compared over up to 32 bytes.
        if (r == 2)
        {
            return Rc4.Apply(key, Padding).AsSpan().SequenceEqual(u.AsSpan(0, Math.Min(32, u.Length)));
        }

        // Revision 3+: MD5 of the filler and ID, then 20 RC4 passes. Only the first 16 bytes of /U
        // matter.
        var hash = MD5.HashData([.. Padding, .. id0]);
        var outcome = Rc4.Apply(key, hash);
        for (var i = 1; i <= 19; i++)
        {
            outcome = Rc4.Apply(XorKey(key, i), outcome);
        }

        // A /U shorter than 16 bytes never matches.
        return u.Length >= 16 && outcome.AsSpan(0, 16).SequenceEqual(u.AsSpan(0, 16));
    }

    /// <summary>
    /// Returns a new array, leaving the key untouched; callers pass values 0–19, which fit in a
    /// byte.
    /// </summary>
    private static byte[] XorKey(byte[] key, int value)
    {
        var result = new byte[key.Length];
        for (var i = 0; i < key.Length; i++)
        {
            result[i] = (byte)(key[i] ^ value);
        }

        return result;
    }

    /// <summary>The password validation/key hash of PDF 2.0 algorithm 2.B (SHA-256/384/512 and
    /// a reduced AES-128 encryption, iterated until the last byte permits termination).</summary>
    internal static byte[] Hash(int revision, byte[] password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> userKey)
    {
        // Revision 5 stops at this single SHA-256; revision 6 iterates from it.
        var k = SHA256.HashData([.. password, .. salt, .. userKey]);
        if (revision < 6)
        {
            return k;
        }

        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        byte[] k1 = [];
        for (var round = 0; ; round++)
        {
            // Sixty-four copies make the buffer length a multiple of 16, which unpadded CBC
            // requires for any password length.
            k1 = [.. password, .. k, .. userKey];
            var seq = new byte[k1.Length * 64];
            for (var i = 0; i < 64; i++)
            {
                k1.CopyTo(seq, i * k1.Length);
            }

            // Every SHA-2 output here is 32 bytes or more, so k always supplies a 16-byte key and
            // a 16-byte IV.
            aes.Key = k[..16];
            var e = aes.EncryptCbc(seq, k[16..32], PaddingMode.None);
            // The byte sum mod 3 equals the first 16 bytes read as a big-endian number mod 3,
            // since 256 leaves remainder 1 mod 3.
            var mod = 0;
            for (var i = 0; i < 16; i++)
            {
                mod += e[i];
            }

            k = (mod % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e),
            };

            // Runs at least 64 rounds, then stops once the last byte of e is at most round − 31.
            // At round 63 the limit is 32, at round 100 it is 69, and by round 286 any byte
            // passes.
            if (round >= 63 && e[^1] <= round - 31)
            {
                break;
            }
        }

        // Truncated to 32 bytes whichever SHA-2 produced k.
        return k[..32];
    }

    /// <summary>
    /// Zero IV, CBC, no padding. Decryption drops any trailing partial block, and encryption is
    /// only given 32-byte keys.
    /// </summary>
    private static byte[] AesNoPadding(byte[] key, byte[] data, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = new byte[16];
        return encrypt ? aes.EncryptCbc(data, iv, PaddingMode.None) : aes.DecryptCbc(data.AsSpan(0, data.Length / 16 * 16), iv, PaddingMode.None);
    }

    /// <summary>
    /// Appends the low 3 bytes of the object number and low 2 of the generation, little-endian,
    /// plus "sAlT" for AES-128. The MD5 result is cut to the key length + 5, capped at 16: a 5-byte
    /// key gives 10 bytes.
    /// </summary>
    private byte[] ObjectKey(int number, int generation, Cipher cipher)
    {
        if (cipher is Cipher.Aes256)
        {
            return _key;
        }

        // Algorithm 1: the file key plus the object and generation numbers (and "sAlT" for AES-128).
        var material = new byte[_key.Length + 5 + (cipher is Cipher.Aes128 ? 4 : 0)];
        _key.CopyTo(material, 0);
        material[_key.Length] = (byte)number;
        material[_key.Length + 1] = (byte)(number >> 8);
        material[_key.Length + 2] = (byte)(number >> 16);
        material[_key.Length + 3] = (byte)generation;
        material[_key.Length + 4] = (byte)(generation >> 8);
        if (cipher is Cipher.Aes128)
        {
            "sAlT"u8.CopyTo(material.AsSpan(_key.Length + 5));
        }

        return MD5.HashData(material).AsSpan(0, Math.Min(_key.Length + 5, 16)).ToArray();
    }

    private byte[] Decrypt(byte[] data, int number, int generation, Cipher cipher)
    {
        // Empty data returns as is, so empty strings need no IV.
        if (cipher is Cipher.None || data.Length == 0)
        {
            return data;
        }

        var key = ObjectKey(number, generation, cipher);
        if (cipher is Cipher.Rc4)
        {
            return Rc4.Apply(key, data);
        }

        // AES input shorter than one IV block decrypts to an empty array.
        if (data.Length < 16)
        {
            return [];
        }

        using var aes = Aes.Create();
        aes.Key = key;
        Span<byte> iv = data.AsSpan(0, 16);
        // The first 16 bytes are the IV, and any trailing partial block is dropped.
        Span<byte> payload = data.AsSpan(16, (data.Length - 16) / 16 * 16);
        try
        {
            return aes.DecryptCbc(payload, iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            // If PKCS#7 unpadding fails, the raw decrypted blocks are returned with no padding
            // removed.
            return aes.DecryptCbc(payload, iv, PaddingMode.None);
        }
    }

    private byte[] Encrypt(byte[] data, int number, int generation, Cipher cipher)
    {
        if (cipher is Cipher.None)
        {
            return data;
        }

        var key = ObjectKey(number, generation, cipher);
        if (cipher is Cipher.Rc4)
        {
            return Rc4.Apply(key, data);
        }

        using var aes = Aes.Create();
        aes.Key = key;
        // A fresh random IV per call goes in front of the ciphertext. Even empty input yields 32
        // bytes: the IV plus one padding block.
        var iv = RandomNumberGenerator.GetBytes(16);
        var encrypted = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
        return [.. iv, .. encrypted];
    }

    /// <summary>
    /// Checked in order: cross-reference streams, then unencrypted metadata, then an Identity crypt
    /// filter. Only then does the file's stream cipher apply.
    /// </summary>
    private Cipher StreamCipherFor(PdfStream stream)
    {
        // The cross-reference stream (which holds the encryption trailer itself) stays clear.
        var type = stream.GetName(PdfName.Type);
        if (type == PdfName.XRef)
        {
            return Cipher.None;
        }

        if (!_encryptMetadata && type == PdfName.Metadata)
        {
            return Cipher.None;
        }

        // A per-filter Crypt filter named /Identity opts a stream out of stream encryption.
        var filters = stream.GetFilters();
        // Only a Crypt filter in first place counts. Its /Name comes from /DecodeParms or that
        // array's first entry, a missing name counts as Identity, and any other name still gets
        // the file's stream cipher.
        if (filters.Count > 0 && filters[0] == PdfName.Crypt
            && ((stream.Get(PdfName.DecodeParms) switch
            {
                PdfDictionary d => d,
                PdfArray a => a.GetDictionary(0),
                _ => null,
            })?.GetName(PdfName.Name)?.Value ?? "Identity") == "Identity")
        {
            return Cipher.None;
        }

        return _streamCipher;
    }

    /// <summary>
    /// Strings use the string cipher, with no per-object exceptions.
    /// </summary>
    public byte[] DecryptString(byte[] data, int objectNumber, int generation) => Decrypt(data, objectNumber, generation, _stringCipher);

    /// <summary>
    /// The stream's dictionary decides whether it is decrypted at all.
    /// </summary>
    public byte[] DecryptStream(byte[] data, int objectNumber, int generation, PdfStream stream) => Decrypt(data, objectNumber, generation, StreamCipherFor(stream));

    public byte[] EncryptString(byte[] data, int objectNumber, int generation) => Encrypt(data, objectNumber, generation, _stringCipher);

    public byte[] EncryptStream(byte[] data, int objectNumber, int generation, PdfStream stream) => Encrypt(data, objectNumber, generation, StreamCipherFor(stream));
}

/// <summary>The RC4 stream cipher (PDF algorithms 2 and 3); it's involutive, so the same call
/// both encrypts and decrypts.</summary>
internal static class Rc4
{
    /// <summary>
    /// Builds a fresh state on every call, so the same key always gives the same keystream. An
    /// empty key throws DivideByZeroException in the modulo.
    /// </summary>
    public static byte[] Apply(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            s[i] = (byte)i;
        }

        int j = 0;
        for (var i = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }

        var result = new byte[data.Length];
        int a = 0, b = 0;
        // Each output byte is the input XORed with the next keystream byte, and the output length
        // equals the input length.
        for (var i = 0; i < data.Length; i++)
        {
            a = (a + 1) & 0xFF;
            b = (b + s[a]) & 0xFF;
            (s[a], s[b]) = (s[b], s[a]);
            result[i] = (byte)(data[i] ^ s[(s[a] + s[b]) & 0xFF]);
        }

        return result;
    }
}
