namespace Talvidor.App;

/// <summary>
/// The app's navigation sections.
/// </summary>
public enum Section{Overview,Optimize,Connection,Drivers,History,Settings,Games,Hardware}
