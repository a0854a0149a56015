/*
 * Builds a disposable certificate authority for signature tests. The constructor creates a
 * self-signed root and then a TSA certificate it issues. Issue makes end-entity certificates with
 * increasing serials, and serials added to Revoked show as revoked in both Crl and Ocsp. As an
 * ITimestampClient, the class returns RFC 3161 tokens dated TimestampAge before now. When serving,
 * a background loop on a loopback HttpListener answers /ocsp, /root.cer and any other path with a
 * fresh CRL, and issued certificates name those URLs; Dispose closes the listener, which ends that
 * loop.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CydeVan.Signatures;

namespace Tests.CydeVanLibrary;

/// <summary>A small test PKI: a root, certificates it issues, CRLs, OCSP answers, a time-stamp authority in process and a loopback HTTP server.</summary>
internal sealed class TestPki : ITimestampClient, IDisposable
{
    public readonly X509Certificate2 Root;
    public readonly X509Certificate2 Tsa;
    /// <summary>
    /// Checked on every Crl and Ocsp call with no caching, so serials added later affect the next
    /// answer.
    /// </summary>
    public readonly HashSet<BigInteger> Revoked = new();
    private readonly HttpListener? _listener;
    public readonly string? BaseUrl;
    /// <summary>
    /// Counter shared by certificate serials and token serials; incremented before use, so the
    /// first certificate, the TSA's, gets 101.
    /// </summary>
    private long _serial = 100;
    /// <summary>How far the time-stamps' time lies before now.</summary>
    public TimeSpan TimestampAge;
    /// <summary>The OCSP answers' time, taken once so that equal questions get byte-equal answers.</summary>
    private readonly DateTimeOffset _ocspTime = DateTimeOffset.UtcNow.AddMinutes(-1);

    /// <summary>With <paramref name="serve"/>, a loopback server answers /crl, /ocsp and /root.cer for the root.</summary>
    public TestPki(bool serve = false)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Root", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // CA basic constraints with no path length limit, marked critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The subject key identifier lets Issue add a matching authority key identifier to each
        // issued certificate.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Valid from two days back, so certificates issued from one day back fall inside the
        // root's validity.
        Root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(1));
        if (serve)
        {
            // a free port, found by a listener on port 0; taken again should another process get it first
            for (int attempt = 0; _listener == null; attempt++)
            {
                // Port 0 lets the OS choose a free port; the probe is stopped at once so that
                // HttpListener can bind it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                var listener = new HttpListener { Prefixes = { BaseUrl } };
                // Up to five start failures are swallowed and retried with a new port; a sixth
                // escapes the filter and fails the constructor.
                try { listener.Start(); _listener = listener; }
                catch (HttpListenerException) when (attempt < 5) { }
            }
            // Runs unawaited until the listener closes.
            _ = Task.Run(Serve);
        }
        // Issued last so that, when serving, BaseUrl is set and the TSA certificate already names
        // the server's URLs; its extended key usage is time stamping.
        Tsa = Issue("CN=Test TSA", new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
    }

    /// <summary>A self-signed RSA certificate with its key, outside the PKI.</summary>
    public static X509Certificate2 SelfSigned(string name)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>A certificate with key issued by the root; with the server running it names the server's OCSP and CRL URLs.</summary>
    public X509Certificate2 Issue(string subject, params X509Extension[] extensions)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // End-entity constraints: not a CA, non-critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        // Ties the certificate to the root's key identifier so that chain building finds the
        // issuer.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Root, true, false));
        if (BaseUrl != null)
        {
            // The authority information access names the OCSP responder and the root's download
            // path, and the CRL distribution point names /crl, all on the loopback server.
            request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(new[] { BaseUrl + "ocsp" }, new[] { BaseUrl + "root.cer" }));
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { BaseUrl + "crl" }));
        }
        foreach (var extension in extensions)
            request.CertificateExtensions.Add(extension);
        // Signed big-endian bytes: 101 becomes the single byte 0x65, while 128 would gain a
        // leading zero so that the serial stays positive.
        byte[] serial = BigInteger.Parse((++_serial).ToString()).ToByteArray(isUnsigned: false, isBigEndian: true);
        // The certificate from Create holds only the public key; CopyWithPrivateKey attaches the
        // new key, and the temporary is disposed.
        using var issued = request.Create(Root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// A root-signed CRL listing each Revoked serial as revoked an hour ago, next update a day
    /// ahead; its CRL number is always 1.
    /// </summary>
    public byte[] Crl()
    {
        var builder = new CertificateRevocationListBuilder();
        foreach (var serial in Revoked)
            builder.AddEntry(serial.ToByteArray(isUnsigned: false, isBigEndian: true), DateTimeOffset.UtcNow.AddHours(-1));
        return builder.Build(Root, 1, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>A BasicOCSPResponse signed by the root for the CertID of <paramref name="request"/>.</summary>
    public byte[] Ocsp(byte[] request)
    {
        // Walks OCSPRequest, TBSRequest, requestList and the first Request to take its CertID as
        // raw DER, so only the first request is answered; the walk expects no version or requestor
        // name ahead of the list.
        var certId = new AsnReader(request, AsnEncodingRules.DER).ReadSequence().ReadSequence().ReadSequence().ReadSequence().ReadEncodedValue();
        var serial = ReadSerial(certId);
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            // responderID by name: the root's subject under explicit tag [1].
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                tbs.WriteEncodedValue(Root.SubjectName.RawData);
            // producedAt; the fixed _ocspTime makes repeated answers byte-equal.
            tbs.WriteGeneralizedTime(_ocspTime, omitFractionalSeconds: true);
            using (tbs.PushSequence())
            using (tbs.PushSequence())
            {
                // The single response echoes the CertID unchanged, followed by its certStatus.
                tbs.WriteEncodedValue(certId.Span);
                // Revoked gives [1] RevokedInfo with a revocation time an hour before producedAt;
                // otherwise the status is good, an implicit [0] NULL.
                if (Revoked.Contains(serial))
                    using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                        tbs.WriteGeneralizedTime(_ocspTime.AddHours(-1), omitFractionalSeconds: true);
                else
                    tbs.WriteNull(new Asn1Tag(TagClass.ContextSpecific, 0));
                // thisUpdate; no nextUpdate is written.
                tbs.WriteGeneralizedTime(_ocspTime, omitFractionalSeconds: true);
            }
        }
        // The encoded ResponseData is what the root signs below.
        byte[] tbsBytes = tbs.Encode();
        var basic = new AsnWriter(AsnEncodingRules.DER);
        using (basic.PushSequence())
        {
            basic.WriteEncodedValue(tbsBytes);
            // Algorithm identifier with NULL parameters, matching the SHA-256 RSA PKCS#1 signature
            // computed next.
            using (basic.PushSequence()) { basic.WriteObjectIdentifier("1.2.840.113549.1.1.11"); basic.WriteNull(); }
            basic.WriteBitString(Root.GetRSAPrivateKey()!.SignData(tbsBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        var response = new AsnWriter(AsnEncodingRules.DER);
        using (response.PushSequence())
        {
            // responseStatus, written as a pre-encoded DER value.
            response.WriteEncodedValue(new byte[] { 0x0A, 1, 0 });
            // responseBytes under explicit [0]: the basic response type and the encoded
            // BasicOCSPResponse wrapped in an OCTET STRING.
            using (response.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (response.PushSequence())
            {
                response.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.1");
                response.WriteOctetString(basic.Encode());
            }
        }
        return response.Encode();
    }

    /// <summary>
    /// Skips the CertID's hash algorithm, issuer name hash and issuer key hash and returns
    /// serialNumber; the issuer hashes are not compared, so only the serial is matched against
    /// Revoked.
    /// </summary>
    private static BigInteger ReadSerial(ReadOnlyMemory<byte> certId)
    {
        var reader = new AsnReader(certId, AsnEncodingRules.DER).ReadSequence();
        reader.ReadSequence();
        reader.ReadOctetString();
        reader.ReadOctetString();
        return reader.ReadInteger();
    }

    /// <summary>An RFC 3161 token over <paramref name="imprint"/>, signed by <see cref="Tsa"/>.</summary>
    public byte[] GetTimestampToken(byte[] imprint, HashAlgorithmName hashAlgorithm)
    {
        // The hash OID is derived from the algorithm name; the token serial is the shared
        // counter's eight bytes in machine byte order, and the time is now minus TimestampAge.
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4.1"), new Oid(CryptoConfig.MapNameToOID(hashAlgorithm.Name!)!), imprint,
            BitConverter.GetBytes(++_serial), DateTimeOffset.UtcNow - TimestampAge);
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        // Only the TSA certificate is embedded, not the root.
        var signer = new CmsSigner(Tsa) { IncludeOption = X509IncludeOption.EndCertOnly };
        // ESS SigningCertificate: certs, a sequence of one ESSCertID holding the SHA-1 hash of the
        // TSA certificate, added below as a signed attribute.
        var essCertId = new AsnWriter(AsnEncodingRules.DER);
        using (essCertId.PushSequence())
        using (essCertId.PushSequence())
        using (essCertId.PushSequence())
            essCertId.WriteOctetString(SHA1.HashData(Tsa.RawData));
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.12", essCertId.Encode()));
        cms.ComputeSignature(signer);
        return cms.Encode();
    }

    private async Task Serve()
    {
        // Once Dispose closes the listener, GetContextAsync throws and the loop returns.
        while (_listener!.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The body is read on every path but used only by /ocsp.
            using var input = new MemoryStream();
            context.Request.InputStream.CopyTo(input);
            // Any path other than /ocsp and /root.cer gets a freshly built CRL.
            byte[] body = context.Request.Url!.AbsolutePath switch { "/ocsp" => Ocsp(input.ToArray()), "/root.cer" => Root.RawData, _ => Crl() };
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// A revocation source limited to the loopback host that the server listens on.
    /// </summary>
    public HttpRevocationSource RevocationSource() => new() { AllowedHosts = new[] { "127.0.0.1" } };

    /// <summary>
    /// Closing the listener also ends Serve.
    /// </summary>
    public void Dispose() => _listener?.Close();
}
