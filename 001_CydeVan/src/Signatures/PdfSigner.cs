/*
 * Creates PAdES or PKCS#7 detached signatures and document time-stamps by adding a signature field
 * and dictionary to the document, saving an incremental revision, and then filling in placeholders
 * in the saved bytes. Prepare or SignFile writes a ByteRange array of large dummy numbers and a
 * zero-filled hex /Contents string. PatchByteRange then overwrites the dummy numbers with the real
 * offsets without changing the byte count. The bytes outside /Contents are hashed, and Embed or
 * SignFile writes the hex-encoded CMS or time-stamp token over the zeros. When the container turns
 * out larger than the reserved space, the signing entry points rebuild everything with a bigger
 * placeholder, for at most three attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CydeVan.Forms;
using CydeVan.IO;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>A document prepared for signing, with a placeholder reserved for the signature value.</summary>
public sealed class PreparedSignature
{
	internal PreparedSignature(byte[] pdf, string fieldName, long[] byteRange, HashAlgorithmName digestAlgorithm)
	{
		PreparedPdf = pdf;
		FieldName = fieldName;
		ByteRange = byteRange;
		DigestAlgorithm = digestAlgorithm;
	}

	public byte[] PreparedPdf { get; }
	public string FieldName { get; }
	public IReadOnlyList<long> ByteRange { get; }
	public HashAlgorithmName DigestAlgorithm { get; }
	/// <summary>
	/// ByteRange[1] and ByteRange[2] enclose "&lt;hex&gt;", so the two angle brackets are removed
	/// and the result is halved because each byte takes two hex digits; for 8192 reserved bytes the
	/// gap is 16386 characters, and (16386 - 2) / 2 = 8192.
	/// </summary>
	public int ContainerSize => (int)((ByteRange[2] - ByteRange[1] - 2) / 2);

	/// <summary>The byte ranges covered by the signature (everything except the signature value, in document order).</summary>
	public byte[] GetSignedData()
	{
		// ByteRange[0] is always 0 as written by PatchByteRange, so the signed data is the first
		// range followed by the tail that starts at ByteRange[2].
		var result = new byte[ByteRange[1] + ByteRange[3]];
		PreparedPdf.AsSpan(0, (int)ByteRange[1]).CopyTo(result);
		PreparedPdf.AsSpan((int)ByteRange[2], (int)ByteRange[3]).CopyTo(result.AsSpan((int)ByteRange[1]));
		return result;
	}

	/// <summary>
	/// Hashes the same bytes that GetSignedData returns, but appends both ranges straight from the
	/// buffer instead of copying them first.
	/// </summary>
	public byte[] GetDocumentDigest()
	{
		using var hash = IncrementalHash.CreateHash(DigestAlgorithm);
		hash.AppendData(PreparedPdf, 0, (int)ByteRange[1]);
		hash.AppendData(PreparedPdf, (int)ByteRange[2], (int)ByteRange[3]);
		return hash.GetHashAndReset();
	}
}

/// <summary>Result of signing with metadata (Pdf is empty when signing incrementally to a file).</summary>
public sealed class PdfSigningResult
{
	internal PdfSigningResult(byte[] pdf, string fieldName, byte[] cms, PadesLevel level, IReadOnlyList<string> warnings)
	{
		Pdf = pdf;
		FieldName = fieldName;
		Cms = cms;
		Level = level;
		Warnings = warnings;
	}

	public byte[] Pdf { get; }
	public string FieldName { get; }
	public byte[] Cms { get; }
	public PadesLevel Level { get; }
	public IReadOnlyList<string> Warnings { get; }
}

/// <summary>
/// Creation of PAdES signatures and document time-stamps.
/// </summary>
public static class PdfSigner
{
	/// <summary>
	/// Has ten digits, so the placeholder is wide enough for any real offset below that value; the
	/// real numbers are later padded with spaces to the same width.
	/// </summary>
	private const long ByteRangePlaceholder = 9999999999L;

	private static readonly PdfName AdobePpkLite = PdfName.Get("Adobe.PPKLite");

	public static byte[] Sign(byte[] pdf, X509Certificate2 certificate, PdfSignatureOptions? options = null,
		IEnumerable<X509Certificate2>? chain = null)
		=> Sign(pdf, new CertificateSigner(certificate, chain), options);

	public static byte[] Sign(byte[] pdf, IExternalSigner signer, PdfSignatureOptions? options = null)
		=> SignDetailed(pdf, signer, options).Pdf;

	public static PdfSigningResult SignDetailed(byte[] pdf, IExternalSigner signer, PdfSignatureOptions? options = null)
	{
		options ??= new PdfSignatureOptions();
		// The signing time is fixed once, before the retry loop, so every attempt writes the same
		// /M date and the same CMS signing time.
		var signingTime = options.SigningTime ?? DateTimeOffset.Now;
		int containerSize = options.SignatureSize > 0 ? options.SignatureSize : EstimateSize(signer, options);

		// Each attempt prepares again from the untouched input pdf, because a larger placeholder
		// shifts every offset after /Contents.
		for (int attempt = 0; attempt < 3; attempt++)
		{
			string subFilter = options.Format == PdfSignatureFormat.PAdES ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";
			var prepared = Prepare(pdf, options, PdfName.Sig, subFilter, containerSize, signer.Certificate, signingTime);

			byte[] cms = CmsBuilder.SignDigest(prepared.GetDocumentDigest(), signer, options, signingTime,
				out bool isPades, out string? timestampError);
			// prepared is local to this attempt, so Embed may write into its buffer in place; the
			// level is BaselineT only when CmsBuilder reports isPades.
			if (cms.Length <= prepared.ContainerSize)
			{
				return new PdfSigningResult(Embed(prepared, cms, inPlace: true), prepared.FieldName, cms,
					isPades ? PadesLevel.BaselineT : PadesLevel.BaselineB,
					timestampError == null ? Array.Empty<string>() : new[] { "Time-stamp failed, signed without time-stamp: " + timestampError });
			}
			// When the caller fixed the size explicitly, the signature is never enlarged; only the
			// estimated size is grown, to the actual CMS length plus 4096 bytes of slack.
			if (options.SignatureSize > 0)
				throw new PdfException($"The signature ({cms.Length} bytes) does not fit into the reserved space ({prepared.ContainerSize} bytes).");
			containerSize = cms.Length + 4096;
		}
		throw new PdfException("Could not determine the signature size.");
	}

	public static byte[] Sign(PdfDocument document, IExternalSigner signer, PdfSignatureOptions? options = null)
		=> Sign(document.ToArray()!, signer, options);

	/// <summary>
	/// Signs a PDF file incrementally (appends a new section) without loading the whole document into memory.
	/// The updated file is written to a temporary file first and then replaces the destination.
	/// </summary>
	public static PdfSigningResult SignFile(string inputPath, string outputPath, X509Certificate2 certificate,
		PdfSignatureOptions? options = null, IEnumerable<X509Certificate2>? chain = null)
		=> SignFile(inputPath, outputPath, new CertificateSigner(certificate, chain), options);

	/// <summary>Out-of-core variant of <see cref="SignDetailed"/> for files of any size; returns an empty Pdf.</summary>
	public static PdfSigningResult SignFile(string inputPath, string outputPath, IExternalSigner signer,
		PdfSignatureOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(inputPath);
		ArgumentNullException.ThrowIfNull(outputPath);
		options ??= new PdfSignatureOptions();
		var signingTime = options.SigningTime ?? DateTimeOffset.Now;
		int containerSize = options.SignatureSize > 0 ? options.SignatureSize : EstimateSize(signer, options);
		string subFilter = options.Format == PdfSignatureFormat.PAdES ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";

		for (int attempt = 0; attempt < 3; attempt++)
		{
			// The document is reopened on every attempt because AddSignature changes it;
			// ReadFromFile keeps the original bytes on disk rather than in memory.
			using var doc = PdfDocument.Open(inputPath, new PdfOpenOptions
			{
				Password = options.Password,
				ReadFromFile = true
			});
			if (doc.WasRepaired)
				throw new PdfException("The document is damaged; save it (full save) before signing.");
			string fieldName = AddSignature(doc, options, PdfName.Sig, subFilter, containerSize, signer.Certificate, signingTime);

			// Only the new incremental section is held in memory; the original file is later
			// streamed into the hash and into the output.
			using var output = new ChunkedBufferStream();
			doc.WriteIncrementalUpdate(output, SigningSaveOptions());
			byte[] section = output.ToArray();

			var source = doc.Store.File;
			// This is the absolute offset where the section will start in the final file. It can
			// exceed the source length by one newline, which the hash and the write below both
			// insert, so the two stay identical.
			long baseOffset = PdfFileWriter.IncrementalPrefixLength(doc.Store);
			// searchFrom is 0 because the section holds only the new revision; baseOffset turns
			// the positions found in it into absolute file offsets for the ByteRange.
			long[] byteRange = PatchByteRange(section, searchFrom: 0, containerSize, baseOffset);
			// These positions are relative to the section and bracket "<...>"; the digest skips
			// everything from the opening bracket through the closing one.
			int sigStart = (int)(byteRange[1] - baseOffset);
			int sigEnd = (int)(byteRange[2] - baseOffset);

			byte[] digest;
			using (var hash = IncrementalHash.CreateHash(options.DigestAlgorithm))
			{
				source.AppendTo(hash, 0, source.Length);
				if (baseOffset > source.Length)
					hash.AppendData("\n"u8);
				hash.AppendData(section, 0, sigStart);
				hash.AppendData(section, sigEnd, section.Length - sigEnd);
				digest = hash.GetHashAndReset();
			}
			byte[] cms = CmsBuilder.SignDigest(digest, signer, options, signingTime, out bool isPades, out string? timestampError);
			if (cms.Length <= containerSize)
			{
				// sigStart + 1 skips the "<". Hex shorter than the placeholder leaves the
				// remaining zeros as padding.
				System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(cms)).CopyTo(section, sigStart + 1);

				string destination = Path.GetFullPath(outputPath);
				// The temporary file sits in the destination directory with a random name, and
				// CreateNew refuses to overwrite an existing file.
				string tempPath = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
				try
				{
					using (var dest = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
					{
						source.CopyTo(dest, 0, source.Length);
						if (baseOffset > source.Length)
							dest.WriteByte((byte)'\n');
						dest.Write(section);
					}
					// Receives the source path as well, since the source may still be open for
					// reading while the destination is replaced.
					PdfDocument.ReplaceFile(tempPath, destination, source.FilePath);
				}
				catch
				{
					// Errors from the cleanup itself are swallowed so that the original exception
					// is the one rethrown.
					try { File.Delete(tempPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
					throw;
				}
				return new PdfSigningResult(Array.Empty<byte>(), fieldName, cms,
					isPades ? PadesLevel.BaselineT : PadesLevel.BaselineB,
					timestampError == null ? Array.Empty<string>() : new[] { "Time-stamp failed, signed without time-stamp: " + timestampError });
			}
			if (options.SignatureSize > 0)
				throw new PdfException($"The signature ({cms.Length} bytes) does not fit into the reserved space ({containerSize} bytes).");
			containerSize = cms.Length + 4096;
		}
		throw new PdfException("Could not determine the signature size.");
	}

	/// <summary>Two-phase signing: prepares a document (<paramref name="containerSize"/> placeholder bytes for /Contents).</summary>
	public static PreparedSignature PrepareExternalSignature(byte[] pdf, PdfSignatureOptions options,
		X509Certificate2? certificate = null, int containerSize = 16384)
	{
		string subFilter = options.Format == PdfSignatureFormat.PAdES ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";
		// The placeholder size cannot grow later in this two-phase flow, so the external container
		// must fit in containerSize, which defaults to 16384 bytes.
		return Prepare(pdf, options, PdfName.Sig, subFilter, containerSize, certificate, options.SigningTime ?? DateTimeOffset.Now);
	}

	public static byte[] CompleteExternalSignature(PreparedSignature prepared, byte[] cmsContainer)
		=> Embed(prepared, cmsContainer);

	public static byte[] CompleteExternalSignature(byte[] preparedPdf, string fieldName, byte[] cmsContainer,
		string? password = null)
	{
		// Rebuilds the prepared state from the PDF alone by reading the ByteRange that
		// PatchByteRange wrote into the field's signature dictionary.
		var doc = PdfDocument.Open(preparedPdf, password);
		var field = doc.GetForm()?.GetField<PdfSignatureField>(fieldName)
			?? throw new PdfException("Signature field '" + fieldName + "' not found.");
		var byteRange = field.SignatureDictionary?.GetArray(PdfName.ByteRange)
			?? throw new PdfException("The field has no prepared signature.");
		// Embed reads only the bytes and the ByteRange, so the SHA-256 given here has no effect on
		// the output.
		return Embed(new PreparedSignature(preparedPdf, fieldName, byteRange.Select(o => ((PdfNumber)o.Resolve()).LongValue).ToArray(),
			HashAlgorithmName.SHA256), cmsContainer);
	}

	/// <summary>Adds a document time-stamp (ETSI.RFC3161) to the document.</summary>
	public static byte[] AddDocumentTimestamp(byte[] pdf, ITimestampClient tsa, string? fieldName = null,
		string? password = null, HashAlgorithmName? digestAlgorithm = null)
	{
		var options = new PdfSignatureOptions
		{
			FieldName = fieldName,
			Password = password,
			DigestAlgorithm = digestAlgorithm ?? HashAlgorithmName.SHA256
		};
		// Document time-stamps carry no signer certificate, so a fixed starting size is used; a
		// token that does not fit increases it to the token length plus 2048.
		int containerSize = 12000;
		for (int attempt = 0; attempt < 3; attempt++)
		{
			// The field type is /DocTimeStamp, so AddSignature leaves out /M, /Name, the
			// appearance and any locks.
			var prepared = Prepare(pdf, options, PdfName.Get("DocTimeStamp"), "ETSI.RFC3161", containerSize, null, DateTimeOffset.Now);
			byte[] token = tsa.GetTimestampToken(prepared.GetDocumentDigest(), options.DigestAlgorithm);
			if (token.Length <= prepared.ContainerSize)
				return Embed(prepared, token, inPlace: true);
			containerSize = token.Length + 2048;
		}
		throw new PdfException("Could not embed the time-stamp token.");
	}

	private static int EstimateSize(IExternalSigner signer, PdfSignatureOptions options)
	{
		// The size is the signer certificate plus the chain plus 2048 bytes of overhead; for a
		// 1500-byte certificate and two 1200-byte chain certificates that gives 5948.
		int size = signer.Certificate.RawData.Length + signer.CertificateChain.Sum(c => c.RawData.Length) + 2048;
		// Each extra attribute adds its DER length, the length of its OID string and 16 bytes of
		// overhead.
		size += options.AdditionalSignedAttributes.Concat(options.AdditionalUnsignedAttributes).Sum(a => a.RawData.Length + a.Oid!.Value!.Length + 16);
		// A time-stamp token embedded as an unsigned attribute is reserved a flat 10000 bytes.
		if (options.TimestampClient != null)
			size += 10000;
		return size;
	}

	private static PreparedSignature Prepare(byte[] pdf, PdfSignatureOptions options, PdfName type, string subFilter,
		int containerSize, X509Certificate2? certificate, DateTimeOffset signingTime)
	{
		var doc = PdfDocument.Open(pdf, options.Password);
		// A repaired document has to be rewritten in full. That would change bytes covered by any
		// existing signature, so repair is refused when a signed field exists.
		if (doc.WasRepaired)
		{
			if (!options.RepairDamagedDocument)
				throw new PdfException("The document is damaged; save it (full save) before signing or set RepairDamagedDocument.");
			var form = doc.GetForm();
			if (form != null && form.Fields.OfType<PdfSignatureField>().Any(f => f.IsSigned))
				throw new PdfException("The document is damaged and contains signatures; repairing would invalidate them.");
			pdf = doc.ToArray()!;
			// Reopening the fully saved repaired bytes makes the incremental save below start from
			// a consistent file.
			doc = PdfDocument.Open(pdf, options.Password);
		}
		string fieldName = AddSignature(doc, options, type, subFilter, containerSize, certificate, signingTime);
		byte[] document = doc.ToArray(SigningSaveOptions())!;

		// The incremental save keeps the loaded bytes as its prefix, so searching from their
		// length finds the placeholders of the new revision only.
		long[] byteRange = PatchByteRange(document, searchFrom: (int)doc.Store.File.Length, containerSize, baseOffset: 0);
		return new PreparedSignature(document, fieldName, byteRange, options.DigestAlgorithm);
	}

	/// <summary>
	/// The modification date and producer stay unchanged, so the only changes in the saved revision
	/// are the signature-related ones.
	/// </summary>
	private static PdfSaveOptions SigningSaveOptions() => new()
	{
		Incremental = true,
		UpdateModificationDate = false,
		UpdateProducer = false
	};

	/// <summary>
	/// Mutates doc in place and returns the field name; the caller must then save the document and
	/// patch the placeholders. The signature dictionary is added as an indirect object and set as
	/// the field's /V.
	/// </summary>
	private static string AddSignature(PdfDocument doc, PdfSignatureOptions options, PdfName type, string subFilter,
		int containerSize, X509Certificate2? certificate, DateTimeOffset signingTime)
	{
		var form = doc.GetOrCreateForm();
		// SigFlags 3 = SignaturesExist|AppendOnly
		form.Dictionary.Set(PdfName.SigFlags, 3);

		// With no explicit name, a prefix-plus-number name is generated, for example Signature1,
		// or Timestamp1 for time-stamps.
		string fieldName = options.FieldName ?? NextFieldName(form, type == PdfName.Sig ? "Signature" : "Timestamp");
		var field = form.GetField(fieldName) as PdfSignatureField;
		// An existing field with this name is reused only when it is an unsigned signature field.
		if (form.GetField(fieldName) != null && field == null)
			throw new PdfException($"Field '{fieldName}' is not a signature field.");
		if (field?.IsSigned == true)
			throw new PdfException($"Signature field '{fieldName}' is already signed.");
		if (field == null)
		{
			// Time-stamps always get an empty rectangle, which makes them invisible. The page
			// number is clamped, so 0 or an out-of-range page falls back to the first or last
			// page.
			var rect = type == PdfName.Sig ? options.Rectangle.GetValueOrDefault() : default(PdfRectangle);
			field = form.AddSignatureField(doc.GetPage(Math.Clamp(options.PageNumber, 1, doc.PageCount)), fieldName, rect);
		}

		var sigDict = new PdfDictionary(type);
		sigDict[PdfName.Filter] = AdobePpkLite;
		sigDict[PdfName.SubFilter] = PdfName.Get(subFilter);
		sigDict[PdfName.ByteRange] = new PdfArray(new PdfObject[]
		{
			new PdfNumber(0), new PdfNumber(ByteRangePlaceholder), new PdfNumber(ByteRangePlaceholder), new PdfNumber(ByteRangePlaceholder)
		});
		// A zero-filled byte array serialized as hex produces exactly "<" + 2×containerSize zeros
		// + ">", the text that PatchByteRange searches for.
		sigDict[PdfName.Contents] = new PdfString(new byte[containerSize], hex: true);
		if (type == PdfName.Sig)
		{
			sigDict[PdfName.M] = new PdfString(PdfDate.Format(signingTime));
			// Falls back to the certificate's simple name; an empty result leaves /Name unset.
			string? signerName = options.SignerName ?? certificate?.GetNameInfo(X509NameType.SimpleName, false);
			if (!string.IsNullOrEmpty(signerName))
				sigDict.SetText(PdfName.Name, signerName);
			if (options.Reason != null)
				sigDict.SetText(PdfName.Get("Reason"), options.Reason);
			if (options.Location != null)
				sigDict.SetText(PdfName.Get("Location"), options.Location);
			if (options.ContactInfo != null)
				sigDict.SetText(PdfName.Get("ContactInfo"), options.ContactInfo);
			// /Prop_Build identifies the signing application
			sigDict[PdfName.Get("Prop_Build")] = new PdfDictionary
			{
				[PdfName.Get("App")] = new PdfDictionary { [PdfName.Name] = PdfName.Get(string.IsNullOrEmpty(options.SignatureCreator) ? "miPDFlib" : options.SignatureCreator!) }
			};
			// Additional signature dictionary entries
			foreach (var (rawKey, value) in options.SignatureDictionaryEntries)
			{
				string key = rawKey;
				// These keys are refused because they carry the placeholders and the signature
				// structure that the patching and the DocMDP/FieldMDP logic depend on.
				if (key is "Type" or "Filter" or "SubFilter" or "ByteRange" or "Contents" or "Reference")
					throw new PdfException($"The signature dictionary entry /{key} cannot be overridden.");
				sigDict[PdfName.Get(key)] = value.Clone();
			}
		}

		var reference = new PdfArray();
		if (type == PdfName.Sig)
		{
			// An explicit FieldLock replaces the field's own /Lock and is stored on the field;
			// otherwise an existing field lock still produces a FieldMDP reference.
			var fieldLock = options.FieldLock ?? field.Lock;
			if (fieldLock != null)
			{
				var unknown = fieldLock.Fields.Where(f => form.GetField(f) == null).ToList();
				if (unknown.Count > 0)
					throw new PdfException("Field lock: unknown field(s) " + string.Join(", ", unknown) + ".");
				if (options.FieldLock != null)
					field.Lock = fieldLock;
				var sigRef = new PdfDictionary(PdfName.Get("SigRef"));
				sigRef[PdfName.Get("TransformMethod")] = PdfName.Get("FieldMDP");
				sigRef[PdfName.Get("TransformParams")] = fieldLock.ToDictionary(PdfFieldLock.TransformParams);
				// /Data points to the catalog only when the trailer references it indirectly.
				if (doc.Trailer[PdfName.Root] is PdfReference catalogRef)
					sigRef[PdfName.Get("Data")] = catalogRef;
				reference.Add(sigRef);
			}
		}
		var sigReference = doc.AddObject(sigDict);
		field.Dictionary[PdfName.V] = sigReference;

		// Certification only applies to approval signatures, and only when the document has no
		// DocMDP permission and no other signed signature field.
		if (options.Certification is CertificationLevel certification && type == PdfName.Sig)
		{
			if (doc.Catalog.GetDictionary(PdfName.Perms)?.ContainsKey(PdfName.Get("DocMDP")) == true)
				throw new PdfException("The document is already certified.");
			if (doc.GetForm().Fields.OfType<PdfSignatureField>().Any(f => f.IsSigned && !ReferenceEquals(f.Dictionary, field.Dictionary)))
				throw new PdfException("A certification signature must be the first signature of a document.");
			var docMdp = new PdfDictionary(PdfName.Get("TransformParams"));
			docMdp.Set(PdfName.P, (int)certification);
			docMdp[PdfName.V] = PdfName.Get("1.2");
			var sigRef = new PdfDictionary(PdfName.Get("SigRef"));
			sigRef[PdfName.Get("TransformMethod")] = PdfName.Get("DocMDP");
			sigRef[PdfName.Get("TransformParams")] = docMdp;
			// The DocMDP reference is placed first in /Reference, ahead of any FieldMDP entry.
			reference.Insert(0, sigRef);
			var perms = doc.Catalog.GetDictionary(PdfName.Perms) ?? new PdfDictionary();
			perms[PdfName.Get("DocMDP")] = sigReference;
			doc.Catalog[PdfName.Perms] = perms;
		}
		if (reference.Count > 0)
			sigDict[PdfName.Get("Reference")] = reference;

		// visible signature appearance plus the tagged structure element
		var widget = field.Widgets.FirstOrDefault();
		// An appearance is built only for a visible widget with positive width and height.
		if (widget != null && type == PdfName.Sig && widget.Rect.Width > 0 && widget.Rect.Height > 0)
		{
			SignatureAppearanceBuilder.Apply(doc, widget, options, certificate, signingTime);
		}
		// In a tagged document every signature, visible or not, gets an accessible description.
		if (widget != null && doc.IsTagged)
		{
			string? signerName = options.SignerName ?? certificate?.GetNameInfo(X509NameType.SimpleName, false);
			string description = type != PdfName.Sig ? "Document time-stamp"
				: string.IsNullOrEmpty(signerName) ? "Digital signature" : "Digital signature of " + signerName;
			TagSignatureField(doc, field, widget, description);
		}
		return fieldName;
	}

	private static void TagSignatureField(PdfDocument doc, PdfSignatureField field, PdfWidget widget, string description)
	{
		// An existing tooltip is kept, and the widget's /Contents falls back to it.
		field.ToolTip ??= description;
		widget.Dictionary.SetText(PdfName.Contents, widget.Dictionary.GetText(PdfName.Contents) ?? field.ToolTip);
		var page = widget.Page;
		if (page == null) return;
		// The page tab order is set to structure order (/S).
		page.Dictionary[PdfName.Get("Tabs")] = PdfName.S;
		// Zero-size widgets, and widgets already linked to the structure tree through
		// /StructParent, get no new structure element.
		if (widget.Rect.Width <= 0 || widget.Rect.Height <= 0 || widget.Dictionary.ContainsKey(PdfName.Get("StructParent")))
			return;
		var annotation = page.Annotations.FirstOrDefault(a => ReferenceEquals(a.Dictionary, widget.Dictionary));
		// Only an annotation that is an indirect object on the page can be referenced from the
		// structure tree.
		if (annotation?.Reference == null) return;
		// a signature is a form field
		doc.EnableTagging().Root.AddChild("Form", field.ToolTip).AddAnnotation(annotation, page);
	}

	private static string NextFieldName(PdfAcroForm form, string prefix)
	{
		// The loop ends because the form has only finitely many fields; the first unused number is
		// returned.
		for (int i = 1; ; i++)
		{
			string name = prefix + i;
			if (form.GetField(name) == null)
				return name;
		}
	}

	/// <summary>Sets the actual ByteRange values in the prepared document; returns the values (absolute offsets via baseOffset).</summary>
	private static long[] PatchByteRange(byte[] data, int searchFrom, int containerSize, long baseOffset)
	{
		// Latin-1 maps each byte to exactly one character, so string indexes equal byte offsets
		// within the searched part of data.
		string text = System.Text.Encoding.Latin1.GetString(data, searchFrom, data.Length - searchFrom);
		string contentsPlaceholder = "<" + new string('0', containerSize * 2) + ">";
		int sigPos = text.IndexOf(contentsPlaceholder, StringComparison.Ordinal);
		string rangePlaceholder = $"[0 {ByteRangePlaceholder} {ByteRangePlaceholder} {ByteRangePlaceholder}]";
		int rangePos = text.IndexOf(rangePlaceholder, StringComparison.Ordinal);
		if (sigPos < 0 || rangePos < 0)
			throw new PdfException("Signature placeholders not found in the prepared document.");

		// Example: with 8192 reserved bytes the placeholder is 16386 characters long. If it starts
		// at 1200 and data is 18436 bytes long, the values are [0 1200 17586 850].
		long sigStart = baseOffset + searchFrom + sigPos;
		long sigEnd = sigStart + contentsPlaceholder.Length;
		var values = new[] { 0L, sigStart, sigEnd, baseOffset + data.Length - sigEnd };
		string rangeValue = $"[0 {values[1]} {values[2]} {values[3]}";
		// The numbers are padded with spaces to the placeholder's width before the "]". This keeps
		// the byte count unchanged, so no offset, including /Contents and the cross-reference
		// table, moves.
		rangeValue = rangeValue.PadRight(rangePlaceholder.Length - 1) + "]";
		System.Text.Encoding.ASCII.GetBytes(rangeValue).CopyTo(data, searchFrom + rangePos);
		return values;
	}

	/// <summary>
	/// Writes the container as uppercase hex just after "&lt;". Unless inPlace is set, it works on
	/// a copy so that the PreparedSignature can be reused.
	/// </summary>
	private static byte[] Embed(PreparedSignature prepared, byte[] container, bool inPlace = false)
	{
		if (container.Length > prepared.ContainerSize)
			throw new PdfException($"The signature container ({container.Length} bytes) exceeds the reserved space ({prepared.ContainerSize} bytes).");
		byte[] result = inPlace ? prepared.PreparedPdf : (byte[])prepared.PreparedPdf.Clone();
		System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(container)).CopyTo(result, (int)prepared.ByteRange[1] + 1);
		return result;
	}
}
