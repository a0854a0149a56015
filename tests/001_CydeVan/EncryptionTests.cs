/*
 * Encrypts a one-page document with a user and owner password under each algorithm, then checks
 * which passwords open it, the permissions each password grants, and that only the owner can
 * remove encryption. Further tests cover metadata left unencrypted, which raises the revision to
 * 4, and certificate encryption, which opens only with the recipient's certificate carrying its
 * private key.
 */
using System.Security.Cryptography.X509Certificates;
using CydeVan;
using CydeVan.Security;
using Xunit;
using static Tests.CydeVanLibrary.DocumentTests;

namespace Tests.CydeVanLibrary;

/// <summary>Password and certificate encryption, decryption and permissions.</summary>
public class EncryptionTests
{
    /// <summary>
    /// Each algorithm is paired with the encryption revision it is expected to produce: RC4-128
    /// gives 3, AES-128 gives 4 and AES-256 gives 6.
    /// </summary>
    [Theory]
    [InlineData(PdfEncryptionAlgorithm.Rc4128, 3)]
    [InlineData(PdfEncryptionAlgorithm.Aes128, 4)]
    [InlineData(PdfEncryptionAlgorithm.Aes256, 6)]
    public void PasswordsOpenWithTheirPermissionsAndTheOwnerRemovesTheEncryption(PdfEncryptionAlgorithm algorithm, int revision)
    {
        byte[] encrypted;
        using (var document = WithPages("secret"))
        {
            document.Encrypt(new PdfEncryptionOptions { UserPassword = "user", OwnerPassword = "owner", Algorithm = algorithm, Permissions = PdfPermissions.Print });
            encrypted = document.ToArray();
        }
        // The page text no longer appears in the saved bytes.
        Assert.DoesNotContain("secret", System.Text.Encoding.Latin1.GetString(encrypted));
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(encrypted));
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(encrypted, "wrong"));
        using (var user = PdfDocument.Open(encrypted, "user"))
        {
            Assert.Equal(["secret"], Texts(user));
            // The user password grants only the permissions that were set and does not give owner
            // access.
            Assert.Equal((true, false, PdfPermissions.Print, revision), (user.IsEncrypted, user.IsOwnerAccess, user.Permissions, user.EncryptionRevision));
            // Only owner access may remove the encryption.
            Assert.Throws<PdfException>(user.RemoveEncryption);
            using var extracted = user.ExtractPages([1]);
            // The extracted copy reopens without a password.
            Assert.Equal(["secret"], Texts(PdfDocument.Open(extracted.ToArray())));
        }
        using var owner = PdfDocument.Open(encrypted, "owner");
        Assert.Equal((true, PdfPermissions.All), (owner.IsOwnerAccess, owner.Permissions));
        owner.RemoveEncryption();
        // An incremental save is refused once the encryption has been removed. The full save below
        // succeeds and writes a plain document.
        Assert.Throws<PdfException>(() => owner.ToArray(new CydeVan.IO.PdfSaveOptions { Incremental = true }));
        using var plain = PdfDocument.Open(owner.ToArray());
        // An unencrypted document reports revision 0.
        Assert.Equal((false, 0), (plain.IsEncrypted, plain.EncryptionRevision));
        Assert.Equal(["secret"], Texts(plain));
    }

    [Fact]
    public void UnencryptedMetadataStaysReadableAndNeedsRevision4()
    {
        using var document = WithPages("body");
        document.SetXmpMetadata("<x:xmpmeta xmlns:x='adobe:ns:meta/'>plain xmp</x:xmpmeta>"u8.ToArray());
        // Only the user password is set, with RC4-128 and EncryptMetadata turned off.
        document.Encrypt(new PdfEncryptionOptions { UserPassword = "u", Algorithm = PdfEncryptionAlgorithm.Rc4128, EncryptMetadata = false });
        byte[] encrypted = document.ToArray();
        Assert.Contains("plain xmp", System.Text.Encoding.Latin1.GetString(encrypted));
        using var opened = PdfDocument.Open(encrypted, "u");
        // Revision 3 has no crypt filters, so readers would decrypt the plain metadata stream.
        Assert.Equal((4, "body"), (opened.EncryptionRevision, Texts(opened)[0]));
        // The XMP stream reads back as the plain text that was stored.
        Assert.Contains("plain xmp", System.Text.Encoding.UTF8.GetString(opened.GetXmpMetadata()!));
    }

    [Fact]
    public void CertificateEncryptionOpensOnlyForTheRecipient()
    {
        using var recipient = TestPki.SelfSigned("recipient");
        using var stranger = TestPki.SelfSigned("stranger");
        byte[] encrypted;
        using (var document = WithPages("for your eyes"))
        {
            var options = new PdfEncryptionOptions { Algorithm = PdfEncryptionAlgorithm.Aes128, Permissions = PdfPermissions.Copy };
            options.Recipients.Add(X509CertificateLoader.LoadCertificate(recipient.RawData));
            document.Encrypt(options);
            encrypted = document.ToArray();
        }
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(encrypted));
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(encrypted, new PdfOpenOptions { Certificate = stranger }));
        // A certificate loaded from its raw data carries no private key, so it cannot open the
        // document even though it is the recipient's.
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(encrypted, new PdfOpenOptions { Certificate = X509CertificateLoader.LoadCertificate(recipient.RawData) }));
        using var opened = PdfDocument.Open(encrypted, new PdfOpenOptions { Certificate = recipient });
        Assert.Equal(["for your eyes"], Texts(opened));
        // Certificate access is not owner access. The permissions are those granted to the
        // recipient.
        Assert.Equal((true, false, PdfPermissions.Copy), (opened.IsCertificateEncrypted, opened.IsOwnerAccess, opened.Permissions));

        // Removing encryption is refused without owner access.
        Assert.Throws<PdfException>(opened.RemoveEncryption);
        opened.IgnorePermissions = true;
        var both = new PdfEncryptionOptions { UserPassword = "user" };
        both.Recipients.Add(recipient);
        // Encryption options that combine a user password with certificate recipients are
        // rejected.
        Assert.Throws<ArgumentException>(() => opened.Encrypt(both));
    }
}
