/*
 * Chooses the interface language once per process and translates interface strings through
 * embedded JSON dictionaries. XAML passes a key, which the keys dictionary maps to Italian source
 * text, which the language dictionary then translates; Italian uses an empty dictionary, so source
 * text comes back unchanged. Any key or text without an entry passes through as it is. The
 * language comes from an environment variable, then a registry value, then the current UI culture,
 * with Italian as default.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Markup;

namespace PdfStudioPro;

/// <summary>Espone i testi dell’interfaccia come parametro di localizzazione secondo la documentazione WPF/.NET.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class UiExtension(string key) : MarkupExtension
{
	public override object ProvideValue(IServiceProvider serviceProvider) => UiText.GetKey(key);
}

/// <summary>Traduce soltanto i testi interni dell’interfaccia e lascia intatte scelte e contenuti utente.</summary>
internal static class UiText
{
	private static readonly Lazy<Dictionary<string, string>> Keys = new(() => Read("keys"));
	/// <summary>
	/// Italian is the source language, so no file is read for it.
	/// </summary>
	private static readonly Lazy<Dictionary<string, string>> Texts = new(() => Language == "it" ? new(StringComparer.Ordinal) : Read(Language), LazyThreadSafetyMode.ExecutionAndPublication);
	private static readonly Lazy<string> Chosen = new(ResolveLanguage, LazyThreadSafetyMode.ExecutionAndPublication);

	private static string Language => Chosen.Value;

	private static CultureInfo InterfaceCulture => CultureInfo.GetCultureInfo(Language);

	internal static void ApplyCulture()
	{
		// Sets the current thread and the default for threads created later.
		CultureInfo.CurrentUICulture = InterfaceCulture;
		CultureInfo.DefaultThreadCurrentUICulture = InterfaceCulture;
	}

	/// <summary>
	/// A missing key is itself looked up as text, so a literal string also works as a key.
	/// </summary>
	internal static string GetKey(string key) => Get(Keys.Value.GetValueOrDefault(key, key));

	internal static string Get(string value) => Texts.Value.GetValueOrDefault(value, value);

	/// <summary>
	/// The format string is translated before arguments are inserted, so translations must keep the
	/// same numbered placeholders.
	/// </summary>
	internal static string Format(FormattableString value) => string.Format(CultureInfo.CurrentCulture, Get(value.Format), value.GetArguments());

	private static Dictionary<string, string> Read(string filename)
	{
		// A missing resource or a null JSON result gives an empty dictionary, and every lookup
		// then returns its input.
		using var resource = typeof(UiText).Assembly.GetManifestResourceStream($"PdfStudioPro.Locale.{filename}.json");
		return resource is null
			? new(StringComparer.Ordinal)
			: JsonSerializer.Deserialize<Dictionary<string, string>>(resource) ?? new(StringComparer.Ordinal);
	}

	private static string ResolveLanguage()
	{
		var value = Environment.GetEnvironmentVariable("PDFSTUDIO_UI_LANGUAGE");
		if (string.IsNullOrWhiteSpace(value))
			try
			{
				// Read errors of the three caught kinds are ignored and resolution falls back to
				// the culture.
				using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\RG-Tech\RG-PdfPro");
				if (key?.GetValue("UiLanguage") is { } configured)
					value = Convert.ToString(configured, CultureInfo.InvariantCulture);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
			{
			}
		// Accepts short codes, region forms and numeric codes, case-insensitive, e.g. "EN-us"
		// gives "en"; unset or unknown values use the current UI culture if it is one of four
		// supported languages, else Italian.
		return value?.ToLowerInvariant() switch
		{
			"1040" or "it" or "it-it" => "it",
			"1033" or "en" or "en-us" => "en",
			"1031" or "de" or "de-de" => "de",
			"1036" or "fr" or "fr-fr" => "fr",
			"3082" or "es" or "es-es" => "es",
			_ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "en" or "de" or "fr" or "es"
				? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
				: "it"
		};
	}
}
