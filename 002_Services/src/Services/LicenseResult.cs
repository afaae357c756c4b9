namespace TextureMagic;

/// <summary>What the licence server answered for a key.</summary>
public sealed record LicenseResult(bool IsValid, string Message);
