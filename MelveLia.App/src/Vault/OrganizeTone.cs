namespace MelveLia.App.Vault;

/// <summary>How an Organize card's badge is weighted: ready to accept, needing a choice, blocked, or a note.</summary>
public enum OrganizeTone { Ready, Attention, Blocked, Info }
