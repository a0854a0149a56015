using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CydeVan.Forms;
using CydeVan.IO;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>
/// Long Term Validation: adds validation material to signatures of an existing PDF - PAdES-B LT
/// and B LTA - so that they can still be validated after the certificates and revocation
/// responses are gone.
/// </summary>
/// <remarks>
/// <para>
/// Validation material goes into a Document Security Store (DSS) with one Validation Related
/// Information (VRI) entry per signature: its certificate chain and the OCSP responses and CRLs
/// for the certificates in it. Certificates inside the signature's time-stamp tokens are taken
/// in as well. B LTA adds a DocTimeStamp that covers the whole file, followed by validation
/// material for that time-stamp.
/// </para>
/// <para>
/// The DSS is written as an incremental revision, so every existing signature keeps what it
/// signed. The catalog gets an /Extensions ESIC entry announcing the DSS.
/// </para>
/// </remarks>
public static class PdfLtv
{
    private sealed class CertificatePool
    {
        private readonly Dictionary<string, X509Certificate2> _byThumbprint = new();

        /// <summary>All certificates found so far.</summary>
        public IEnumerable<X509Certificate2> All => [.. _byThumbprint.Values];

        /// <summary>Max. number of certificates. Beyond that the pool won't grow (bounds memory and revocation requests).</summary>
        public int Limit { get; init; } = int.MaxValue;

        /// <summary>True when Limit was reached and something was left out.</summary>
        public bool LimitReached { get; private set; }

        /// <summary>Adds the certificate (unless it is already there, or the limit is reached).</summary>
        public void Add(X509Certificate2 certificate)
        {
            // The limit only applies to new certificates; one that is already there is no problem.
            if (_byThumbprint.Count >= Limit && !_byThumbprint.ContainsKey(certificate.Thumbprint))
            {
                LimitReached = true;
                return;
            }
            _byThumbprint.TryAdd(certificate.Thumbprint, certificate);
        }

        /// <summary>The certificate that signed <paramref name="certificate"/>, or null.</summary>
        public X509Certificate2? FindIssuer(X509Certificate2 certificate)
        {
            foreach (var candidate in _byThumbprint.Values)
            {
                // Skips the certificate itself, so a self-issued certificate never counts as its
                // own issuer.
                if (candidate.Thumbprint == certificate.Thumbprint) continue;
                // Comparing the raw DER names is byte-exact. Two names that are equal but encoded
                // differently do not match, and the issuer is then looked up through AIA instead.
                if (!candidate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)) continue;
                if (IsSignedBy(certificate, candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// All certificates reachable from <paramref name="start"/> by following issuers in the
        /// pool, together with the OCSP responder certificates issued by the certificates found.
        /// </summary>
        public List<X509Certificate2> CompleteChain(IEnumerable<X509Certificate2> start)
        {
            var chain = new Dictionary<string, X509Certificate2>();
            var todo = new Queue<X509Certificate2>(start);

            while (todo.Count > 0)
            {
                var c = todo.Dequeue();
                // Stops the walk on a certificate already in the chain. Without this check, a
                // cross-signed pair or a responder issued by its own chain would keep the queue
                // growing forever.
                if (!chain.TryAdd(c.Thumbprint, c)) continue;

                var issuer = FindIssuer(c);
                if (issuer is not null) todo.Enqueue(issuer);

                // Also take in OCSP responder certificates (id-pkix-ocsp-nocheck) issued by
                // this certificate.
                foreach (var candidate in _byThumbprint.Values)
                {
                    if (!RevocationInfo.HasOcspNoCheck(candidate)) continue;
                    if (candidate.IssuerName.RawData.AsSpan().SequenceEqual(c.SubjectName.RawData))
                        todo.Enqueue(candidate);
                }
            }
            return [.. chain.Values];
        }

        // Only a signature that is known to be wrong (false) is rejected; one that cannot be checked counts.
        private static bool IsSignedBy(X509Certificate2 certificate, X509Certificate2 issuer)
            => CertificateSignature.Verify(certificate, issuer) != false;
    }

    /// <summary>
    /// Writes the DSS, extending an existing /DSS entry when there is one.
    /// </summary>
    private sealed class DssWriter
    {
        private readonly PdfDocument _doc;
        private readonly PdfDictionary _dss;

        /// <summary>Collection + hash of the content -> reference already in the DSS. Keeps the additions from copying objects twice.</summary>
        private readonly Dictionary<string, PdfReference> _known = new();

        public DssWriter(PdfDocument doc)
        {
            _doc = doc;
            _dss = doc.Catalog.GetDictionary(PdfName.Get("DSS")) ?? new PdfDictionary(PdfName.Get("DSS"));

            // Existing entries stay as they are; they get reused when the same material shows up again.
            foreach (var key in new[] { "Certs", "OCSPs", "CRLs" })
            {
                var array = _dss.GetArray(PdfName.Get(key));
                if (array is null) continue;
                foreach (var item in array)
                {
                    if (item is not PdfReference { } r || r.Resolve() is not PdfStream s) continue;
                    // The lookup key is the collection name followed by the SHA-256 hex, so
                    // identical bytes in /Certs and /CRLs stay separate entries. Items that are
                    // not references to streams are skipped and never matched for reuse.
                    _known.TryAdd(key + Key(s.GetBytes()), r);
                }
            }
        }

        /// <summary>True when something new was added (no point adding a catalog revision otherwise).</summary>
        public bool Changed { get; private set; }

        private static string Key(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

        /// <summary>Adds the material to its collection, reusing a stream that is already there.</summary>
        private PdfReference Add(string arrayKey, byte[] data, out bool added)
        {
            added = false;
            var key = arrayKey + Key(data);
            // Reused material returns the existing reference with added false, so the counts in
            // the result include only newly written streams.
            if (_known.TryGetValue(key, out var existing)) return existing;

            // Flate: CRLs can be big.
            var reference = _doc.AddObject(new PdfStream(data, true));
            var array = _dss.GetArray(PdfName.Get(arrayKey));
            if (array is null) _dss[PdfName.Get(arrayKey)] = array = new PdfArray();
            array.Add(reference);

            _known[key] = reference;
            Changed = added = true;
            return reference;
        }

        public bool AddCertificate(byte[] der) { Add("Certs", der, out var added); return added; }
        public bool AddOcsp(byte[] der) { Add("OCSPs", der, out var added); return added; }
        public bool AddCrl(byte[] der) { Add("CRLs", der, out var added); return added; }

        /// <summary>
        /// Adds the VRI entry for the signature, keyed by the hex SHA-1 of its /Contents,
        /// with references to the certificates and revocation responses.
        /// </summary>
        public void AddVri(byte[] signatureContents, IEnumerable<byte[]> certs, IEnumerable<byte[]> ocsps,
            IEnumerable<byte[]> crls)
        {
            var vri = _dss.GetDictionary(PdfName.Get("VRI"));
            if (vri is null) _dss[PdfName.Get("VRI")] = vri = new PdfDictionary();

            var entry = new PdfDictionary();
            void Fill(string key, string arrayKey, IEnumerable<byte[]> items)
            {
                var array = new PdfArray();
                foreach (var item in items)
                    array.Add(Add(arrayKey, item, out _));
                if (array.Count > 0) entry[PdfName.Get(key)] = array;
            }
            Fill("Cert", "Certs", certs);
            Fill("OCSP", "OCSPs", ocsps);
            Fill("CRL", "CRLs", crls);

            // The VRI key is the uppercase hex SHA-1 of the raw /Contents bytes, padding included,
            // so a 20-byte hash gives a 40-character name. Reassigning an existing key replaces
            // that signature's earlier entry.
            vri[PdfName.Get(Convert.ToHexString(SHA1.HashData(signatureContents)))] = entry;
            Changed = true;
        }

        /// <summary>Turns the finished DSS dictionary into an object in the catalog and announces it with /Extensions.</summary>
        public void Commit()
        {
            // The dictionary is registered as a new object only when /DSS was not already an
            // indirect reference. An existing DSS is edited in place and saved in the incremental
            // revision.
            if (_doc.Catalog[PdfName.Get("DSS")] is not PdfReference)
                _doc.Catalog[PdfName.Get("DSS")] = _doc.AddObject(_dss);

            // Extensions ESIC: then the readers know about the PAdES BLT/BLTA structures.
            var extensions = _doc.Catalog.GetDictionary(PdfName.Get("Extensions"));
            if (extensions is null) _doc.Catalog[PdfName.Get("Extensions")] = extensions = new PdfDictionary();
            // An ESIC entry that is already there is left untouched, whatever level it declares.
            if (!extensions.ContainsKey(PdfName.Get("ESIC")))
            {
                var esic = new PdfDictionary();
                esic[PdfName.Get("BaseVersion")] = PdfName.Get("1.7");
                esic.Set(PdfName.Get("ExtensionLevel"), 5);
                extensions[PdfName.Get("ESIC")] = esic;
            }
        }
    }

    /// <summary>Adds what is needed to validate the signatures. See <see cref="LtvOptions"/> for the settings.</summary>
    public static LtvResult AddValidationData(byte[] pdf, LtvOptions? options = null)
        => AddValidationDataCore(pdf, options ?? new LtvOptions());

    /// <summary>
    /// PAdES-B LTA: B LT plus a document time-stamp that covers the whole file (bytes and
    /// DSS), followed by a second DSS revision for that time-stamp. <paramref name="tsa"/> is
    /// the TSA used for that time-stamp.
    /// </summary>
    public static LtvResult MakeLta(byte[] pdf, ITimestampClient tsa, LtvOptions? options = null)
    {
        options ??= new LtvOptions();

        // 1. The material; then the DocTimeStamp runs over it, so that it is covered too.
        var ltv = AddValidationData(pdf, options);
        var warnings = ltv.Warnings.ToList();

        byte[] withTimestamp;
        string timestampField;
        try
        {
            var document = PdfDocument.Open(ltv.Pdf, options.Password);
            // The name is "DocTimeStamp" followed by one more than the number of fields already
            // starting with that prefix. With two such fields it is DocTimeStamp3.
            timestampField = "DocTimeStamp" + (1 + (document.GetForm()?.Fields.Count(f =>
                f.FullName.StartsWith("DocTimeStamp", StringComparison.Ordinal)) ?? 0));

            withTimestamp = PdfSigner.AddDocumentTimestamp(ltv.Pdf, tsa, timestampField, options.Password);
        }
        catch (Exception ex) when (ex is PdfException or HttpRequestException or CryptographicException
                                       or TaskCanceledException or IOException)
        {
            warnings.Add($"Document time-stamp failed: {ex.Message}");
            // If the time-stamp fails, the B LT file is still returned, marked as level B-LT.
            return new LtvResult(ltv.Pdf, ltv.CertificatesAdded, ltv.OcspResponsesAdded, ltv.CrlsAdded,
                ltv.IsComplete, warnings, PadesLevel.BaselineLT);
        }

        // 2. Second DSS revision over the revision of the DocTimeStamp, under its field name.
        var timestampLtvOptions = new LtvOptions
        {
            RevocationSource = options.RevocationSource,
            IncludeCrlsWithOcsp = options.IncludeCrlsWithOcsp,
            UseCrls = options.UseCrls,
            UseOcsp = options.UseOcsp,
            IncludeVri = options.IncludeVri,
            FieldNames = [timestampField],
            Password = options.Password,
        };
        // AdditionalCertificates has only a getter, so the certificates are copied one by one.
        foreach (var cert in options.AdditionalCertificates) timestampLtvOptions.AdditionalCertificates.Add(cert);
        var ltvOverTimestamp = AddValidationData(withTimestamp, timestampLtvOptions);
        warnings.AddRange(ltvOverTimestamp.Warnings);

        return new LtvResult(ltvOverTimestamp.Pdf,
            ltv.CertificatesAdded + ltvOverTimestamp.CertificatesAdded,
            ltv.OcspResponsesAdded + ltvOverTimestamp.OcspResponsesAdded,
            ltv.CrlsAdded + ltvOverTimestamp.CrlsAdded,
            ltv.IsComplete && ltvOverTimestamp.IsComplete,
            warnings, PadesLevel.BaselineLTA);
    }

    private static LtvResult AddValidationDataCore(byte[] pdf, LtvOptions options)
    {
        var revocationSource = options.RevocationSource;
        var warnings = new List<string>();
        var document = PdfDocument.Open(pdf, options.Password);

        // 1. All signatures with their decoded CMS containers.
        var signatures = new List<(string Field, byte[] Contents, SignedCms Cms)>();
        foreach (var field in document.GetForm()?.Fields.OfType<PdfSignatureField>()
                              ?? Enumerable.Empty<PdfSignatureField>())
        {
            var signature = field.SignatureDictionary;
            if (signature is null) continue;
            if (options.FieldNames is { } names && !names.Contains(field.FullName)) continue;
            var contents = signature.GetString(PdfName.Contents)?.Bytes;
            if (contents is null) continue;
            try
            {
                var cms = new SignedCms();
                // TrimDer strips the zero padding of the /Contents placeholder before decoding.
                // The untrimmed bytes are still kept, because the VRI key hashes them.
                cms.Decode(CmsBuilder.TrimDer(contents));
                signatures.Add((field.FullName, contents, cms));
            }
            catch (CryptographicException ex)
            {
                warnings.Add($"{field.FullName}: signature container cannot be decoded ({ex.Message}).");
            }
        }
        // Returns the original bytes with IsComplete false when no signature could be used,
        // including when FieldNames matched none.
        if (signatures.Count == 0)
        {
            warnings.Add("No signatures found.");
            return new LtvResult(pdf, 0, 0, 0, false, warnings);
        }

        // 2. The certificates that are at hand: given ones plus the ones inside signatures
        //    and time-stamps.
        var pool = new CertificatePool { Limit = options.MaxCertificates };
        foreach (var cert in options.AdditionalCertificates) pool.Add(cert);

        var signerChains = new List<(byte[] Contents, List<X509Certificate2> Present)>();
        foreach (var (field, contents, cms) in signatures)
        {
            var present = new List<X509Certificate2>();
            foreach (var cert in cms.Certificates) present.Add(cert);
            // The signer certificate goes first, so CompleteChain starts from it. Duplicates in
            // the list do no harm, because the pool and the chain deduplicate by thumbprint.
            if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate is { } signer)
                present.Insert(0, signer);

            foreach (var signerInfo in cms.SignerInfos.Cast<SignerInfo>())
                foreach (var attribute in signerInfo.UnsignedAttributes)
                {
                    // Certificates from signature time-stamp tokens join the same list, so the TSA
                    // chain also gets revocation data and VRI entries.
                    if (attribute.Oid.Value != "1.2.840.113549.1.9.16.2.14") continue; // TimeStampToken
                    foreach (var value in attribute.Values)
                        try
                        {
                            var token = new SignedCms();
                            token.Decode(value.RawData);
                            foreach (var cert in token.Certificates) present.Add(cert);
                        }
                        catch (CryptographicException ex)
                        {
                            warnings.Add($"{field}: signature time-stamp cannot be decoded ({ex.Message}).");
                        }
                }

            foreach (var cert in present) pool.Add(cert);
            signerChains.Add((contents, present));
        }

        // 3. Closing the chains up to the trust anchor, and revocation responses for
        //    every certificate in there. Certificates that are added directly count too.
        var ocspsToAdd = new List<byte[]>();
        var crlsToAdd = new List<byte[]>();
        var revocationFor = new Dictionary<string, (List<byte[]> Ocsps, List<byte[]> Crls)>();
        var complete = true;

        // If intermediate CAs turn up from AIA, the chain has to be revisited, because their
        // issuers might be missing again.
        const int maxPasses = 10;
        var processed = new HashSet<string>();
        // Each pass handles only certificates not seen before. Issuers from AIA and OCSP responder
        // certificates added in one pass are picked up by the next. The loop ends early when a
        // pass finds nothing new, or after 10 passes, even if later additions are still
        // unprocessed.
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var batch = pool.All.Where(c => !processed.Contains(c.Thumbprint)).ToList();
            if (batch.Count == 0) break;
            foreach (var chainCert in batch)
            {
                // Marked as processed before any network call, so a failing certificate is not
                // retried in a later pass.
                processed.Add(chainCert.Thumbprint);
                // Self-signed certificates are treated as trust anchors. They get neither an
                // issuer lookup nor revocation data, and they do not count as incomplete.
                if (RevocationInfo.IsSelfSigned(chainCert)) continue;

                var issuer = pool.FindIssuer(chainCert);
                if (issuer is null)
                {
                    // Download the issuer (AIA); anything beyond the limit is left out.
                    try { foreach (var cert in revocationSource.GetIssuers(chainCert)) pool.Add(cert); }
                    catch (Exception ex) when (IsNetworkError(ex))
                    { warnings.Add($"Issuer of '{chainCert.Subject}' could not be downloaded: {ex.Message}"); }
                    issuer = pool.FindIssuer(chainCert);
                }
                // A missing issuer makes the result incomplete and skips revocation, because OCSP
                // needs the issuer certificate.
                if (issuer is null) { warnings.Add($"Issuer certificate of '{chainCert.Subject}' not found."); complete = false; continue; }

                // id-pkix-ocsp-nocheck: no revocation information is gathered for certificates
                // that carry it.
                if (RevocationInfo.HasOcspNoCheck(chainCert))
                    continue;

                var material = (Ocsps: new List<byte[]>(), Crls: new List<byte[]>());
                if (options.UseOcsp)
                {
                    try
                    {
                        var ocsp = revocationSource.GetOcspResponse(chainCert, issuer);
                        if (ocsp is not null)
                        {
                            // A revoked status gets a warning; the response is still added.
                            var parsed = OcspResponse.Parse(ocsp);
                            // Status 1 is "revoked". The response is kept, because it is still
                            // valid evidence of the status at that time.
                            if (parsed.CertStatus == 1)
                                warnings.Add($"Certificate '{chainCert.Subject}' is REVOKED according to OCSP.");
                            // Responder certificates go into the pool so that a later pass can
                            // chain and store them.
                            foreach (var cert in parsed.Certificates) pool.Add(cert); // signing certificate of the responder
                            material.Ocsps.Add(ocsp);
                        }
                    }
                    catch (Exception ex) when (IsNetworkError(ex)) { warnings.Add($"OCSP for '{chainCert.Subject}' failed: {ex.Message}"); }
                }
                // CRLs are fetched only when OCSP produced nothing, unless IncludeCrlsWithOcsp
                // asks for both.
                if (options.UseCrls && (material.Ocsps.Count == 0 || options.IncludeCrlsWithOcsp))
                {
                    try { material.Crls.AddRange(revocationSource.GetCrls(chainCert)); }
                    catch (Exception ex) when (IsNetworkError(ex)) { warnings.Add($"CRL for '{chainCert.Subject}' failed: {ex.Message}"); }
                }
                if (material.Ocsps.Count == 0 && material.Crls.Count == 0)
                { warnings.Add($"No revocation information for '{chainCert.Subject}'."); complete = false; }

                ocspsToAdd.AddRange(material.Ocsps);
                crlsToAdd.AddRange(material.Crls);
                // Keyed by thumbprint so that the VRI step can find each chain certificate's own
                // responses.
                revocationFor[chainCert.Thumbprint] = material;
            }
        }
        // Hitting the limit makes the result incomplete, since certificates beyond it got no chain
        // or revocation data.
        if (pool.LimitReached)
        {
            warnings.Add($"More than {options.MaxCertificates} certificates; the rest was ignored " +
                         "(LtvOptions.MaxCertificates).");
            complete = false;
        }

        // 4. One incremental revision with the DSS.
        var writer = new DssWriter(document);
        var addedCertificates = 0;
        var addedOcsps = 0;
        var addedCrls = 0;
        // Every pooled certificate is written, including given extras that are not in any chain.
        foreach (var cert in pool.All) addedCertificates += writer.AddCertificate(cert.RawData) ? 1 : 0;
        foreach (var response in ocspsToAdd) addedOcsps += writer.AddOcsp(response) ? 1 : 0;
        foreach (var crl in crlsToAdd) addedCrls += writer.AddCrl(crl) ? 1 : 0;

        if (options.IncludeVri)
            foreach (var (contents, present) in signerChains)
            {
                // Everything the chain needs for this signature, with its own revocation data.
                var full = pool.CompleteChain(present);
                writer.AddVri(contents,
                    certs: full.Select(c => c.RawData),
                    ocsps: full.SelectMany(c => revocationFor.TryGetValue(c.Thumbprint, out var m) ? m.Ocsps : new List<byte[]>()),
                    crls: full.SelectMany(c => revocationFor.TryGetValue(c.Thumbprint, out var m) ? m.Crls : new List<byte[]>()));
            }

        // Nothing to add: don't create an empty revision.
        if (!writer.Changed) return new LtvResult(pdf, 0, 0, 0, complete, warnings);

        writer.Commit();
        // Written incrementally, with the modification date and producer left alone, so that
        // earlier signed byte ranges stay intact.
        var result = document.ToArray(new PdfSaveOptions
        {
            Incremental = true,
            UpdateModificationDate = false,
            UpdateProducer = false,
        });
        return new LtvResult(result, addedCertificates, addedOcsps, addedCrls, complete, warnings);
    }

    /// <summary>
    /// Every exception except these three counts as a recoverable fetch failure and becomes a
    /// warning.
    /// </summary>
    private static bool IsNetworkError(Exception ex) => ex is not (OutOfMemoryException or StackOverflowException or ThreadAbortException);
}
