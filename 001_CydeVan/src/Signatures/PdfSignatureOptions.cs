using System.Security.Cryptography;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>Defines a PDF signature when signing: the field, the CMS container, the appearance and extra signature information.</summary>
public sealed class PdfSignatureOptions
{
    /// <summary>The name of the signature field to sign.</summary>
    public string? FieldName { get; set; }

    /// <summary>The signature field's rectangle on the page.</summary>
    public PdfRectangle? Rectangle { get; set; }

    /// <summary>Page number where <see cref="Rectangle"/> is used; 1-based.</summary>
    public int PageNumber { get; set; } = 1;

    /// <summary>The signature field's appearance on the page.</summary>
    public PdfSignatureAppearance Appearance { get; set; } = new();

    /// <summary>Hash algorithm for the signature.</summary>
    public HashAlgorithmName DigestAlgorithm { get; set; } = HashAlgorithmName.SHA256;

    /// <summary>RSA signature padding.</summary>
    public RSASignaturePadding RsaPadding { get; set; } = RSASignaturePadding.Pkcs1;

    /// <summary>The signer's reason (/Reason in the signature dictionary).</summary>
    public string? Reason { get; set; }

    /// <summary>Where the signing happened (/Location in the signature dictionary).</summary>
    public string? Location { get; set; }

    /// <summary>Contact details for the signer (/ContactInfo in the signature dictionary).</summary>
    public string? ContactInfo { get; set; }

    /// <summary>The signer's name.</summary>
    public string? SignerName { get; set; }

    /// <summary>The point in time of the signing.</summary>
    public DateTimeOffset? SigningTime { get; set; }

    /// <summary>The signature format in the document.</summary>
    public PdfSignatureFormat Format { get; set; }

    /// <summary>The TSA client used to time-stamp the signature (RFC 3161).</summary>
    public ITimestampClient? TimestampClient { get; set; }

    /// <summary>The certification level; optional.</summary>
    public CertificationLevel? Certification { get; set; }

    /// <summary>Which fields are locked by the signature.</summary>
    public PdfFieldLock FieldLock { get; set; }

    /// <summary>Password that opens an encrypted document for the signing.</summary>
    public string? Password { get; set; }

    /// <summary>Extra signed attributes of the CMS container.</summary>
    public IList<AsnEncodedData> AdditionalSignedAttributes { get; } = new List<AsnEncodedData>();

    /// <summary>Extra information that is not part of what is signed.</summary>
    public IList<AsnEncodedData> AdditionalUnsignedAttributes { get; } = new List<AsnEncodedData>();

    /// <summary>Extra entries in the signature dictionary.</summary>
    public IDictionary<string, PdfObject> SignatureDictionaryEntries { get; } =
        new Dictionary<string, PdfObject>();

    /// <summary>The name of the tool that wrote the signature.</summary>
    public string SignatureCreator { get; set; } = "miPDFlib";

    /// <summary>The size reserved for the CMS container.</summary>
    public int SignatureSize { get; set; }

    /// <summary>Repairs a damaged document before signing it.</summary>
    public bool RepairDamagedDocument { get; set; }

    /// <summary>Signs even when the time-stamp fails.</summary>
    public bool TimestampOptional { get; set; }
}
