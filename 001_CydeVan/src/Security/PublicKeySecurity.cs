namespace CydeVan.Security;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CydeVan.Objects;

/// <summary>
/// Certificate (public-key) security, /Filter /Adobe.PubSec (ISO 32000-2, 7.6.5): the file key is
/// derived from a random seed that is enveloped (CMS EnvelopedData) for each recipient certificate.
/// The resulting key drives the same ciphers as the standard handler.
/// </summary>
internal static class PublicKeySecurity
{
    private const string FilterName = "Adobe.PubSec";
    private const string CryptFilterName = "DefaultCryptFilter";
    private static readonly PdfName Recipients = PdfName.Get("Recipients");

    public static bool IsPublicKey(PdfDictionary encrypt) =>
        encrypt.GetName(PdfName.Filter)?.Value == FilterName
        || encrypt.GetName(PdfName.SubFilter)?.Value is "adbe.pkcs7.s3" or "adbe.pkcs7.s4" or "adbe.pkcs7.s5";

    /// <summary>Opens a document encrypted for certificates with the recipient's certificate (which needs its private key).</summary>
    public static StandardSecurityHandler Open(PdfDictionary encrypt, X509Certificate2? certificate)
    {
        if (certificate is null)
            throw new PdfPasswordException("The document is encrypted for certificates; a recipient certificate is needed.");
        if (!certificate.HasPrivateKey)
            throw new PdfPasswordException("The certificate has no private key, so it cannot open the document.");

        int v = encrypt.GetInt(PdfName.V);
        StandardSecurityHandler.Cipher stream, strings;
        PdfArray? recipients;
        bool encryptMetadata = encrypt.GetBool(PdfName.EncryptMetadata, defaultValue: true);
        int keyLength;
        if (v >= 4)
        {
            // adbe.pkcs7.s5: the recipients and EncryptMetadata belong to the crypt filter.
            var streamFilter = encrypt.GetName(PdfName.StmF)?.Value ?? "Identity";
            stream = StandardSecurityHandler.CipherFromFilter(encrypt, streamFilter);
            strings = StandardSecurityHandler.CipherFromFilter(encrypt, encrypt.GetName(PdfName.StrF)?.Value ?? "Identity");
            var cf = encrypt.GetDictionary(PdfName.CF)?.GetDictionary(PdfName.Get(streamFilter));
            recipients = cf?.GetArray(Recipients) ?? encrypt.GetArray(Recipients);
            if (cf is not null) encryptMetadata = cf.GetBool(PdfName.EncryptMetadata, encryptMetadata);
            var cipher = stream == StandardSecurityHandler.Cipher.None ? strings : stream;
            keyLength = cipher switch
            {
                StandardSecurityHandler.Cipher.Aes256 => 32,
                StandardSecurityHandler.Cipher.Aes128 => 16,
                _ => Math.Clamp(encrypt.GetInt(PdfName.Length, 128) / 8, 5, 16),
            };
        }
        else
        {
            // adbe.pkcs7.s3/s4: RC4 with the recipients in the encryption dictionary itself.
            stream = strings = StandardSecurityHandler.Cipher.Rc4;
            recipients = encrypt.GetArray(Recipients);
            keyLength = Math.Clamp(encrypt.GetInt(PdfName.Length, 40) / 8, 5, 16);
        }
        if (recipients is null || recipients.Count == 0)
            throw new PdfException("Certificate encryption without /Recipients.");

        byte[]? content = null;
        var store = new X509Certificate2Collection(certificate);
        for (int i = 0; i < recipients.Count && content is null; i++)
        {
            if (recipients.GetString(i) is not { } envelope) continue;
            try
            {
                var cms = new EnvelopedCms();
                cms.Decode(envelope.Bytes);
                cms.Decrypt(store);
                content = cms.ContentInfo.Content;
            }
            catch (CryptographicException)
            {
                // Not enveloped for this certificate; the next entry may be.
            }
        }
        if (content is null || content.Length < 20)
            throw new PdfPasswordException("The certificate is not among the recipients of the document.");

        // The envelope holds a 20-byte seed and, for these recipients, the 4 permission bytes (big-endian).
        int permissions = content.Length >= 24 ? BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(20)) : encrypt.GetInt(PdfName.P, -1);
        var key = FileKey(content.AsSpan(0, 20), recipients, encryptMetadata,
            stream == StandardSecurityHandler.Cipher.Aes256 || strings == StandardSecurityHandler.Cipher.Aes256, keyLength);
        int revision = stream == StandardSecurityHandler.Cipher.Aes256 ? 6 : 4;
        // Recipient permissions are recipient-specific: public-key decryption never grants owner access.
        return new StandardSecurityHandler(key, stream, strings, encryptMetadata, revision, permissions, ownerAccess: false);
    }

    /// <summary>Derives an encrypting handler plus the /Encrypt dictionary (adbe.pkcs7.s5) for the options' recipients.</summary>
    public static (StandardSecurityHandler Handler, PdfDictionary Encrypt) Create(PdfEncryptionOptions options)
    {
        var permissions = unchecked((int)0xFFFFF0C0) | (int)options.Permissions;
        var content = new byte[24];
        RandomNumberGenerator.Fill(content.AsSpan(0, 20));
        BinaryPrimitives.WriteInt32BigEndian(content.AsSpan(20), permissions);

        // One envelope for all recipients, as they share the permissions; its content is AES-256 encrypted.
        var cms = new EnvelopedCms(new ContentInfo(content), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
        var cmsRecipients = new CmsRecipientCollection();
        foreach (var certificate in options.Recipients) cmsRecipients.Add(new CmsRecipient(certificate));
        cms.Encrypt(cmsRecipients);
        var recipients = new PdfArray(new PdfString(cms.Encode(), hex: true));

        var (cipher, cfm, keyLength, v) = options.Algorithm switch
        {
            PdfEncryptionAlgorithm.Aes256 => (StandardSecurityHandler.Cipher.Aes256, "AESV3", 32, 5),
            PdfEncryptionAlgorithm.Aes128 => (StandardSecurityHandler.Cipher.Aes128, "AESV2", 16, 4),
            _ => (StandardSecurityHandler.Cipher.Rc4, "V2", 16, 4),
        };
        var filter = new PdfDictionary
        {
            [PdfName.CFM] = PdfName.Get(cfm),
            [Recipients] = recipients,
        };
        filter.Set(PdfName.Length, keyLength);
        if (!options.EncryptMetadata) filter.Set(PdfName.EncryptMetadata, false);

        var encrypt = new PdfDictionary();
        encrypt[PdfName.Filter] = PdfName.Get(FilterName);
        encrypt[PdfName.SubFilter] = PdfName.Get("adbe.pkcs7.s5");
        encrypt.Set(PdfName.V, v);
        encrypt.Set(PdfName.Length, keyLength * 8);
        encrypt[PdfName.CF] = new PdfDictionary { [PdfName.Get(CryptFilterName)] = filter };
        encrypt[PdfName.StmF] = PdfName.Get(CryptFilterName);
        encrypt[PdfName.StrF] = PdfName.Get(CryptFilterName);

        var key = FileKey(content.AsSpan(0, 20), recipients, options.EncryptMetadata, cipher == StandardSecurityHandler.Cipher.Aes256, keyLength);
        var handler = new StandardSecurityHandler(key, cipher, cipher, options.EncryptMetadata, v == 5 ? 6 : 4, permissions, ownerAccess: true);
        return (handler, encrypt);
    }

    // The file key: SHA-1 (SHA-256 for AES-256) of the seed, every recipient envelope in order, and
    // FF FF FF FF when metadata stays unencrypted; cut to the key length.
    private static byte[] FileKey(ReadOnlySpan<byte> seed, PdfArray recipients, bool encryptMetadata, bool sha256, int keyLength)
    {
        using var hash = IncrementalHash.CreateHash(sha256 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
        hash.AppendData(seed);
        for (int i = 0; i < recipients.Count; i++)
            if (recipients.GetString(i) is { } envelope) hash.AppendData(envelope.Bytes);
        if (!encryptMetadata) hash.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
        return hash.GetHashAndReset().AsSpan(0, keyLength).ToArray();
    }
}
