/*
 * Bundles a manifest file name and its JSON text with lists of keys and files.
 */
using System.Collections.Generic;

namespace MelveLia.Crypto;

/// <summary>
/// Record equality compares the three lists by reference, not by their contents.
/// </summary>
public sealed record NativeHostRegistrationPlan(
    string ManifestFileName,
    string ManifestJson,
    IReadOnlyList<string> KeysToSet,
    IReadOnlyList<string> KeysToRemove,
    IReadOnlyList<string> FilesToRemove);
