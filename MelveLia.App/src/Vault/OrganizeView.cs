using System.Collections.Generic;
using System.Linq;
using MelveLia.Crypto;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Vault;

/// <summary>One line of an <see cref="OrganizeCard"/>: a finding, what finds it, and where it goes.</summary>
/// <param name="Id">The entry the line is about — <c>""</c> for a finding that is about no single entry.</param>
/// <param name="Label">What the line names: the login, its folder, a field.</param>
/// <param name="Detail">Why it shows up.</param>
/// <param name="Fate">Where it goes.</param>
/// <param name="Tick">What a tickbox against the line takes — <c>null</c> when it has none.</param>
public sealed record OrganizeLine(string Id, string Label, string Detail, string Fate, string? Tick = null);

/// <summary>One card of the Organize view: a suggestion, the lines it rests on, and what accepting it changes.</summary>
/// <param name="Key">What tells one card apart from the rest of its <see cref="Heading"/> — when several cards do.</param>
/// <param name="Heading">The section of Organize the card belongs to.</param>
/// <param name="Subheading">What the card is about; the card named on its own when <c>null</c>.</param>
/// <param name="Badge">How many findings it rests on.</param>
/// <param name="Status">The vault's answer to the suggestion, in plain words.</param>
/// <param name="Tone">How the card's badge is weighted.</param>
/// <param name="Lines">The findings under the card, in the order the vault lists them.</param>
/// <param name="Changes">What accepting it does, in plain words.</param>
/// <param name="Accept">The button, or <c>null</c> when the work can only be done by hand.</param>
public sealed record OrganizeCard(
    string Key,
    string Heading,
    string? Subheading,
    string Badge,
    string Status,
    OrganizeTone Tone,
    IReadOnlyList<OrganizeLine> Lines,
    IReadOnlyList<string> Changes,
    string? Accept);
