namespace CydeVan.Signatures;

/// <summary>The changes a certification (DocMDP) signature permits; the values are the /P entries.</summary>
public enum CertificationLevel
{
    NoChanges = 1,
    FormFilling = 2,
    FormFillingAndAnnotations = 3,
}
