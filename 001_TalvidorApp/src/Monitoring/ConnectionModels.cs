namespace Talvidor.App.Monitoring;

/// <summary>
/// Overall connection status shown to the user.
/// </summary>
public enum ConnectionState{Checking,Online,Attention,Offline,Paused}
/// <summary>
/// CouldNotCheck is separate from Cancelled so a failed check is not shown as a user stop.
/// </summary>
public enum StepStatus{Waiting,Checking,Complete,CouldNotCheck,Cancelled}
