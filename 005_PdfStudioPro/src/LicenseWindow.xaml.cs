/*
 * Declares the licensing phases, from development build to ended activation.
 */
using PdfStudioPro.Licensing;

namespace PdfStudioPro;

internal enum LicensePhase
{
    Development,
    FirstUse,
    Licensed,
    Trial,
    TrialEnded,
    AnnualEnded,
    VerifyOnline,
    ActivationEnded
}
