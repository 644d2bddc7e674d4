using MelveLia.App.Views.Controls;
using MelveLia.Crypto;

namespace MelveLia.App.Views;

/// <summary>The scope picker's vocabulary: <see cref="Label" /> for sentences,
/// <see cref="Pill" /> for badges next to an entry.</summary>
internal static class WebsiteRules
{
    /// The order every picker shows. Widest scope first.
    public static readonly WebsiteMatch[] All = [WebsiteMatch.WholeSite, WebsiteMatch.ThisAddress, WebsiteMatch.Never];

    /// <summary>
    /// The discard arm catches WholeSite and any other value, so an unnamed value reads as Whole
    /// site. Pill likewise gives such a value no badge.
    /// </summary>
    public static string Label(WebsiteMatch match) => match switch
    {
        WebsiteMatch.ThisAddress => "This address only",
        WebsiteMatch.Never => "Never fill",
        _ => "Whole site",
    };

    /// The badge beside an entry when its scope isn't the ordinary whole-site rule; a whole-site
    /// row carries no badge.
    public static PillKind? Pill(WebsiteMatch match) => match switch
    {
        WebsiteMatch.ThisAddress => PillKind.Neutral,
        WebsiteMatch.Never => PillKind.Warn,
        _ => null,
    };
}
