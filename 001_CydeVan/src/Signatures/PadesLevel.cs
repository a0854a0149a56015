namespace CydeVan.Signatures;

/// <summary>The PAdES baseline levels (ETSI EN 319 142-1): B-B, B-T, B-LT and B-LTA.</summary>
public enum PadesLevel
{
    BaselineB,
    BaselineT,
    BaselineLT,
    BaselineLTA,
}
