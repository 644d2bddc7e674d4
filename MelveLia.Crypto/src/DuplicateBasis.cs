namespace MelveLia.Crypto;

/// <summary>What makes a group duplicates: the same site and account, or the same fields.</summary>
public enum DuplicateBasis { Site, Fields }
