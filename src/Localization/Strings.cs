namespace UserAuthApi.Localization;

/// <summary>
/// Marker type for IStringLocalizer&lt;Strings&gt;; the texts are in Strings.resx beside it.
/// </summary>
public class Strings
{
}
