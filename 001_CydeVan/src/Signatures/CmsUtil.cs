using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
/// Low-level CMS (RFC 5652) editing for the parts of the toolkit that need to
/// work on an existing <c>SignedData</c> object.
/// </summary>
/// <remarks>
/// CMS signature augmentation is inherently a DER byte-stream editing task: a
/// timestamp must cover exactly the original <c>signature</c> OCTET STRING, so
/// the original SignerInfo bytes are reused verbatim rather than re-encoded.
/// </remarks>
public static class CmsUtil
{
    private const string OidData = "1.2.840.113549.1.7.1";
    private const string OidSignedData = "1.2.840.113549.1.7.2";
    private const string OidContentType = "1.2.840.113549.1.9.3";
    private const string OidMessageDigest = "1.2.840.113549.1.9.4";
    private const string OidSigningTime = "1.2.840.113549.1.9.5";
    private const string OidRsaEncryption = "1.2.840.113549.1.1.1";
    internal const string OidRsaPss = "1.2.840.113549.1.1.10";
    private const string OidMgf1 = "1.2.840.113549.1.1.8";

    private static readonly Asn1Tag Context0 = new(TagClass.ContextSpecific, 0, isConstructed: true);
    private static readonly Asn1Tag Context1 = new(TagClass.ContextSpecific, 1, isConstructed: true);

    /// <summary>
    /// Adds a signature-timestamp unsigned attribute
    /// (<c>id-aa-signatureTimeStampToken</c>, RFC 3161 / PAdES B-T) to the
    /// first SignerInfo of a CMS token. The token's
    /// <c>MessageImprint</c> is the hash of the signer's signature value, as
    /// the RFC requires.
    /// </summary>
    /// <param name="cms">A CMS <c>SignedData</c> <c>ContentInfo</c>.</param>
    /// <param name="tsa">The time-stamp authority client.</param>
    /// <param name="hashAlgorithm">Digest for the TSA request (defaults to
    /// SHA-256); must satisfy the policy of the verifying tool.</param>
    /// <returns>The augmented CMS (a new byte array; <paramref name="cms"/>
    /// itself is not modified).</returns>
    /// <exception cref="PdfException"><paramref name="cms"/> is not a CMS
    /// <c>SignedData</c> structure.</exception>
    public static byte[] AddSignatureTimestamp(
        byte[] cms,
        ITimestampClient tsa,
        HashAlgorithmName? hashAlgorithm = null)
    {
        HashAlgorithmName digest = hashAlgorithm ?? HashAlgorithmName.SHA256;
        // The timestamp imprint is the hash of the raw signature OCTET STRING content, not of the
        // whole SignerInfo. This is why the signature value has to be read before the token is
        // requested.
        byte[] signatureValue = GetSignatureValue(cms);
        byte[] token = tsa.GetTimestampToken(CmsBuilder.Hash(digest, signatureValue), digest);
        // This is the OID for id-aa-signatureTimeStampToken.
        return AddUnsignedAttribute(cms, "1.2.840.113549.1.9.16.2.14", token);
    }

    /// <summary>
    /// Returns the raw signature value (the DER OCTET STRING content of field 6
    /// of the first SignerInfo) of a CMS <c>SignedData</c> token — the bytes a
    /// timestamp's <c>MessageImprint</c> must cover.
    /// </summary>
    /// <param name="cms">A CMS <c>SignedData</c> <c>ContentInfo</c>.</param>
    /// <exception cref="PdfException"><paramref name="cms"/> is not a CMS
    /// <c>SignedData</c> structure or carries no signature value.</exception>
    public static byte[] GetSignatureValue(byte[] cms)
    {
        AsnReader info = new AsnReader(
            ReadFirstSignerInfo(cms, out _, out _),
            AsnEncodingRules.BER).ReadSequence();
        // The first primitive OCTET STRING in a SignerInfo is the signature field. The sid,
        // algorithms and the [0] and [1] attribute sets come before it or are constructed, so none
        // of them match this check.
        while (info.HasData)
        {
            if (info.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
            {
                return info.ReadOctetString();
            }

            info.ReadEncodedValue();
        }

        throw new PdfException("The CMS contains no signature value.");
    }

    /// <summary>
    /// Appends one unsigned attribute (RFC 5652 §5.3: a SetOf SEQUENCE of
    /// {oid, SetOf value}) to the first SignerInfo, preserving the existing
    /// unsigned attributes in order.
    /// </summary>
    public static byte[] AddUnsignedAttribute(byte[] cms, string oid, byte[] valueDer)
    {
        // Only the first SignerInfo is rebuilt. The other SignerInfos and every SignedData field
        // before signerInfos are written back byte for byte, so their encodings and any signatures
        // over them stay the same.
        ReadOnlyMemory<byte> info = ReadFirstSignerInfo(cms, out List<ReadOnlyMemory<byte>> signedDataElements, out List<ReadOnlyMemory<byte>> otherSignerInfos);

        List<ReadOnlyMemory<byte>> elements = [];
        AsnReader infoReader = new(info, AsnEncodingRules.BER);
        infoReader = infoReader.ReadSequence();
        ReadOnlyMemory<byte>? existing = null;
        while (infoReader.HasData)
        {
            // The existing unsigned attributes [1] are pulled out so the new attribute can be
            // appended after them. All other SignerInfo fields keep their order, and [1] is always
            // the last field, so appending after them keeps the structure valid.
            if (infoReader.PeekTag().HasSameClassAndValue(Context1))
            {
                existing = infoReader.ReadEncodedValue();
            }
            else
            {
                elements.Add(infoReader.ReadEncodedValue());
            }
        }

        // BER is used here so the reused SignerInfo bytes, including the signed attributes that
        // the signature covers, are never re-encoded.
        AsnWriter writer = new(AsnEncodingRules.BER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(OidSignedData);
            using (writer.PushSequence(Context0))
            {
                using (writer.PushSequence())
                {
                    // Every SignedData element except the last is copied unchanged. The last one
                    // is the signerInfos SET, which is rebuilt below.
                    for (int i = 0; i < signedDataElements.Count - 1; i++)
                    {
                        writer.WriteEncodedValue(signedDataElements[i].Span);
                    }

                    using (writer.PushSetOf())
                    {
                        using (writer.PushSequence())
                        {
                            foreach (ReadOnlyMemory<byte> element in elements)
                            {
                                writer.WriteEncodedValue(element.Span);
                            }

                            // This rewrites the [1] set in BER with the existing attributes first,
                            // in their current order, and does not sort them as DER would.
                            // Unsigned attributes are outside the signature, so changing their
                            // order or encoding does not invalidate it.
                            using (writer.PushSetOf(Context1))
                            {
                                if (existing is not null)
                                {
                                    // The attributes are copied without checking sort order
                                    // because existing tokens may not have them sorted.
                                    AsnReader values = new AsnReader(existing.Value, AsnEncodingRules.BER)
                                        .ReadSetOf(skipSortOrderValidation: true, expectedTag: Context1);
                                    while (values.HasData)
                                    {
                                        writer.WriteEncodedValue(values.ReadEncodedValue().Span);
                                    }
                                }

                                using (writer.PushSequence())
                                {
                                    writer.WriteObjectIdentifier(oid);
                                    using (writer.PushSetOf())
                                    {
                                        writer.WriteEncodedValue(valueDer);
                                    }
                                }
                            }
                        }

                        foreach (ReadOnlyMemory<byte> otherSignerInfo in otherSignerInfos)
                        {
                            writer.WriteEncodedValue(otherSignerInfo.Span);
                        }
                    }
                }
            }
        }

        return writer.Encode();
    }

    /// <summary>
    /// Returns the value of a signed attribute (RFC 5652 §5.3) by OID from the
    /// first SignerInfo of a CMS <c>SignedData</c>, or <c>null</c> when absent.
    /// </summary>
    public static byte[]? GetSignedAttribute(byte[] cms, string oid) =>
        GetAttribute(cms, oid, Context0);

    /// <summary>
    /// Returns the value of an unsigned attribute (RFC 5652 §5.3) by OID from
    /// the first SignerInfo of a CMS <c>SignedData</c>, or <c>null</c> when
    /// absent.
    /// </summary>
    public static byte[]? GetUnsignedAttribute(byte[] cms, string oid) =>
        GetAttribute(cms, oid, Context1);

    private static byte[]? GetAttribute(byte[] cms, string oid, Asn1Tag tag)
    {
        AsnReader info = new(ReadFirstSignerInfo(cms, out _, out _), AsnEncodingRules.BER);
        AsnReader reader = info.ReadSequence();
        while (reader.HasData)
        {
            if (!reader.PeekTag().HasSameClassAndValue(tag))
            {
                reader.ReadEncodedValue();
                continue;
            }

            AsnReader attributes = reader.ReadSetOf(skipSortOrderValidation: true, expectedTag: tag);
            while (attributes.HasData)
            {
                AsnReader attributeReader = attributes.ReadSequence();
                // An attribute whose OID does not match is skipped without reading its values; its
                // sequence reader is simply dropped. When several attributes share the OID, the
                // first one found wins.
                if (attributeReader.ReadObjectIdentifier() != oid)
                {
                    continue;
                }

                AsnReader values = attributeReader.ReadSetOf(skipSortOrderValidation: true);
                // Only the first value of a multi-valued attribute is returned. An attribute with
                // an empty value set gives null, the same result as an absent attribute.
                return values.HasData ? values.ReadEncodedValue().ToArray() : null;
            }
        }

        return null;
    }

    internal static ReadOnlyMemory<byte> ReadFirstSignerInfo(
        byte[] cms,
        out List<ReadOnlyMemory<byte>> signedDataElements,
        out List<ReadOnlyMemory<byte>> otherSignerInfos)
    {
        try
        {
            // TrimDer is applied first, presumably to drop the zero padding that a PDF /Contents
            // placeholder leaves after the token.
            AsnReader contentInfo = new(CmsBuilder.TrimDer(cms), AsnEncodingRules.BER);
            AsnReader contentInfoReader = contentInfo.ReadSequence();
            if (contentInfoReader.ReadObjectIdentifier() != OidSignedData)
            {
                throw new PdfException("The CMS is not a SignedData structure.");
            }

            // The SignedData fields are kept as raw encoded values. The last one must be
            // signerInfos, because crls and certificates come before it.
            AsnReader signedData = contentInfoReader.ReadSequence(Context0).ReadSequence();
            signedDataElements = [];
            while (signedData.HasData)
            {
                signedDataElements.Add(signedData.ReadEncodedValue());
            }

            AsnReader signerInfos = new AsnReader(
                    signedDataElements[^1],
                    AsnEncodingRules.BER)
                .ReadSetOf(skipSortOrderValidation: true);
            // If the SET is empty, this throws, and the catch below turns that into a
            // PdfException.
            ReadOnlyMemory<byte> firstSignerInfo = signerInfos.ReadEncodedValue();
            otherSignerInfos = [];
            while (signerInfos.HasData)
            {
                otherSignerInfos.Add(signerInfos.ReadEncodedValue());
            }

            return firstSignerInfo;
        }
        catch (Exception ex) when (ex is AsnContentException or ArgumentOutOfRangeException or InvalidOperationException)
        {
            throw new PdfException("Invalid CMS structure: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Builds the DER-encoded signed attributes
    /// (<c>SET OF Attribute</c>) for one signer: <c>content-type</c> =
    /// id-data, <c>message-digest</c> = the document digest,
    /// <c>signing-certificate-v2</c> (RFC 5035) binding the signer
    /// certificate, plus <c>signing-time</c> for the PKCS#7 detached
    /// format and caller-supplied attributes.
    /// </summary>
    public static byte[] CreateSignedAttributes(
        byte[] documentDigest,
        X509Certificate2 signerCertificate,
        PdfSignatureFormat format = PdfSignatureFormat.PAdES,
        DateTimeOffset? signingTime = null,
        IEnumerable<AsnEncodedData>? additionalAttributes = null)
    {
        // Field 4 of SignerInfo is a [0] IMPLICIT SET OF Attribute
        // (RFC 5652 §5.3).
        AsnWriter attributes = new(AsnEncodingRules.DER);
        using (attributes.PushSetOf())
        {
            WriteAttribute(attributes, OidContentType, writer => writer.WriteObjectIdentifier(OidData));
            WriteAttribute(attributes, OidMessageDigest, writer => writer.WriteOctetString(documentDigest));
            // This is the OID for id-aa-signingCertificateV2. It binds the signer certificate into
            // the signed attributes.
            WriteAttribute(attributes, "1.2.840.113549.1.9.16.2.47", writer =>
                writer.WriteEncodedValue(CmsBuilder.SigningCertificateV2(signerCertificate)));
            // Only the PKCS#7 detached format gets signing-time. For PAdES it is left out, and the
            // signing time comes from elsewhere.
            if (format == PdfSignatureFormat.Pkcs7Detached)
            {
                WriteAttribute(attributes, OidSigningTime, writer =>
                    writer.WriteUtcTime(signingTime ?? DateTimeOffset.UtcNow));
            }

            // Caller attributes are appended after the fixed ones. The writer uses DER, so Encode
            // sorts the SET elements, and the final order does not follow insertion order.
            foreach (AsnEncodedData attribute in additionalAttributes ?? [])
            {
                // Each caller attribute is written with its RawData as the single value. The Oid
                // must not be null.
                WriteAttribute(attributes, attribute.Oid!.Value!, writer => writer.WriteEncodedValue(attribute.RawData));
            }
        }

        return attributes.Encode();
    }

    /// <summary>
    /// Assembles a detached CMS <c>SignedData</c>
    /// (<c>adbe.pkcs7.detached</c> subfilter) from externally-produced parts:
    /// the DER signed attributes, the signature value and the signer
    /// certificate with its optional chain.
    /// </summary>
    public static byte[] AssembleSignedData(
        byte[] signedAttributes,
        byte[] signatureValue,
        X509Certificate2 signerCertificate,
        IEnumerable<X509Certificate2>? chain = null,
        HashAlgorithmName? digestAlgorithm = null,
        RSASignaturePadding? rsaPadding = null)
    {
        HashAlgorithmName digest = digestAlgorithm ?? HashAlgorithmName.SHA256;
        string digestOid = CmsBuilder.DigestOid(digest);
        using RSA? rsa = signerCertificate.GetRSAPublicKey();
        using ECDsa? ecdsa = rsa is null ? signerCertificate.GetECDsaPublicKey() : null;
        Action<AsnWriter> writeSignatureAlgorithm;
        if (rsa is not null)
        {
            // RSA PKCS#1 v1.5 uses rsaEncryption with NULL parameters. PSS instead spells out its
            // hash, MGF1 and salt length parameters.
            writeSignatureAlgorithm = rsaPadding == RSASignaturePadding.Pss
                ? writer => WritePssAlgorithm(writer, digest)
                : writer => WriteAlgorithm(writer, OidRsaEncryption, withNull: true);
        }
        else if (ecdsa is not null)
        {
            // The ecdsa-with-SHAxxx OID is chosen by the digest. Any other digest falls back to
            // the bare id-ecPublicKey OID.
            string signatureOid = digest.Name switch
            {
                "SHA256" => "1.2.840.10045.4.3.2",
                "SHA384" => "1.2.840.10045.4.3.3",
                "SHA512" => "1.2.840.10045.4.3.4",
                _ => "1.2.840.10045.4.1",
            };

            writeSignatureAlgorithm = writer => WriteAlgorithm(writer, signatureOid, withNull: false);

            // CMS carries an ECDSA signature as a DER SEQUENCE (RFC 5758); a
            // caller-supplied raw r||s (e.g. a hardware token) is transcoded.
            int fieldBytes = (ecdsa.KeySize + 7) / 8;
            // The DER check stops a DER signature that happens to be exactly 2*fieldBytes long
            // from being transcoded a second time.
            if (signatureValue.Length == 2 * fieldBytes && !IsDerEcdsaSignature(signatureValue))
            {
                signatureValue = P1363ToDer(signatureValue);
            }
        }
        else
        {
            throw new PdfException("Unsupported key type (supported: RSA, ECDSA).");
        }

        // The signed attributes are read back as individual elements and re-emitted under [0]
        // IMPLICIT. Their bytes are not changed, so the signature over the original SET encoding
        // still verifies.
        AsnReader attributeReader = new(signedAttributes, AsnEncodingRules.DER);
        AsnReader attributes = attributeReader.ReadSetOf(skipSortOrderValidation: true);

        AsnWriter signedData = new(AsnEncodingRules.DER);
        using (signedData.PushSequence())
        {
            signedData.WriteObjectIdentifier(OidSignedData);
            using (signedData.PushSequence(Context0)) // [0] content
            {
                using (signedData.PushSequence()) // SignedData
                {
                    signedData.WriteInteger(1); // version
                    using (signedData.PushSetOf()) // digestAlgorithms
                    {
                        WriteAlgorithm(signedData, digestOid, withNull: false);
                    }

                    // The SEQUENCE holds only the content type and no eContent, which is what
                    // makes the signature detached.
                    using (signedData.PushSequence()) // encapContentInfo (detached)
                    {
                        signedData.WriteObjectIdentifier(OidData);
                    }

                    using (signedData.PushSetOf(Context0)) // certificates [0] IMPLICIT
                    {
                        signedData.WriteEncodedValue(signerCertificate.RawData);
                        foreach (X509Certificate2 certificate in chain ?? [])
                        {
                            // The signer certificate is always written first, so chain entries
                            // with the same thumbprint are skipped to avoid a duplicate.
                            if (certificate.Thumbprint != signerCertificate.Thumbprint)
                            {
                                signedData.WriteEncodedValue(certificate.RawData);
                            }
                        }
                    }

                    using (signedData.PushSetOf()) // signerInfos
                    {
                        using (signedData.PushSequence()) // SignerInfo
                        {
                            signedData.WriteInteger(1); // version
                            // The sid is issuerAndSerialNumber, which matches SignerInfo version
                            // 1.
                            using (signedData.PushSequence()) // sid
                            {
                                signedData.WriteEncodedValue(signerCertificate.IssuerName.RawData);
                                signedData.WriteInteger(signerCertificate.SerialNumberBytes.Span);
                            }

                            WriteAlgorithm(signedData, digestOid, withNull: false); // digestAlgorithm

                            using (signedData.PushSetOf(Context0)) // signedAttrs [0] IMPLICIT
                            {
                                while (attributes.HasData)
                                {
                                    signedData.WriteEncodedValue(attributes.ReadEncodedValue().Span);
                                }
                            }

                            writeSignatureAlgorithm(signedData);
                            signedData.WriteOctetString(signatureValue);
                        }
                    }
                }
            }
        }

        return signedData.Encode();
    }

    private static void WriteAttribute(AsnWriter writer, string oid, Action<AsnWriter> value)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSetOf())
            {
                value(writer);
            }
        }
    }

    private static void WriteAlgorithm(AsnWriter writer, string oid, bool withNull)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            if (withNull)
            {
                writer.WriteNull();
            }
        }
    }

    private static void WritePssAlgorithm(AsnWriter writer, HashAlgorithmName digest)
    {
        string digestOid = CmsBuilder.DigestOid(digest);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(OidRsaPss);
            using (writer.PushSequence())
            {
                // The PSS parameters are [0] hashAlgorithm, [1] maskGenAlgorithm and [2]
                // saltLength. Both the hash and MGF1 use the same digest.
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                {
                    WriteAlgorithm(writer, digestOid, withNull: false);
                }

                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true)))
                {
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(OidMgf1);
                        WriteAlgorithm(writer, digestOid, withNull: false);
                    }
                }

                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: true)))
                {
                    // The salt length equals the digest output size. For example, SHA-384 gives
                    // 48, and any unlisted name, including SHA-256, gives 32.
                    writer.WriteInteger(digest.Name switch
                    {
                        "SHA1" => 20,
                        "SHA384" => 48,
                        "SHA512" => 64,
                        _ => 32,
                    });
                }
            }
        }
    }

    private static bool IsDerEcdsaSignature(byte[] value)
    {
        try
        {
            AsnReader outer = new(value, AsnEncodingRules.DER);
            AsnReader reader = outer.ReadSequence();
            reader.ReadInteger();
            reader.ReadInteger();
            // A value counts as DER only if there is nothing after the two INTEGERs and nothing
            // after the SEQUENCE.
            return !outer.HasData && !reader.HasData;
        }
        catch (AsnContentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Converts an IEEE P1363 r||s signature (for example, a hardware-token
    /// signature) to the DER <c>SEQUENCE { r, s }</c> encoding CMS carries
    /// (RFC 5758).
    /// </summary>
    public static byte[] P1363ToDer(byte[] signature)
    {
        // The halves are r and s. An odd length leaves the extra byte in s.
        int half = signature.Length / 2;
        AsnWriter writer = new(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // Leading zero bytes are trimmed, and WriteIntegerUnsigned adds a 0x00 back when the
            // top bit is set, so both INTEGERs stay positive and minimal.
            writer.WriteIntegerUnsigned(TrimLeadingZeros(signature.AsSpan(0, half)));
            writer.WriteIntegerUnsigned(TrimLeadingZeros(signature.AsSpan(half)));
        }

        return writer.Encode();
    }

    private static ReadOnlySpan<byte> TrimLeadingZeros(ReadOnlySpan<byte> value)
    {
        // At least one byte is always kept, so an all-zero half still encodes as the INTEGER 0.
        while (value.Length > 1 && value[0] == 0)
        {
            value = value[1..];
        }

        return value;
    }
}
