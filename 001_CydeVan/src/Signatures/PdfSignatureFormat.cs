namespace CydeVan.Signatures;

/// <summary>The CMS container format of a signature.</summary>
public enum PdfSignatureFormat
{
    /// <summary>PAdES (sub-filter ETSI.CAdES.detached).</summary>
    PAdES,
    /// <summary>PKCS#7 detached (sub-filter adbe.pkcs7.detached) with a signing-time attribute.</summary>
    Pkcs7Detached,
}
