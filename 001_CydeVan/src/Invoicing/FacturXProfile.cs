namespace CydeVan.Invoicing;

/// <summary>The Factur-X / ZUGFeRD profiles.</summary>
public enum FacturXProfile
{
    Minimum,
    BasicWL,
    Basic,
    EN16931,
    Extended,
    XRechnung,
}
