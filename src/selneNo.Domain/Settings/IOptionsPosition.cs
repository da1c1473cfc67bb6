namespace selneNo.Domain.Settings;

/// <summary>
/// Marks a settings class that is bound from the configuration section named by its
/// <c>public const string Position</c>.
/// </summary>
public interface IOptionsPosition;
