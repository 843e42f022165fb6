namespace DS4Windows;

/// <summary>
/// One profile file under appdatapath/Profiles, known by its name without ".xml".
/// </summary>
public sealed class ProfileEntity
{
    /// <summary>
    /// Raised with the profile's name after it was saved, so slots using it can reload.
    /// </summary>
    public static event Action<string> Saved;

    public ProfileEntity(string name) => Name = name;

    public string Name { get; }

    public void FireSaved() => Saved?.Invoke(Name);

    public override string ToString() => Name;
}
