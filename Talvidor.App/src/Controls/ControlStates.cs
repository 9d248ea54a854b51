/*
 * Badge and ring display states used by the app's controls.
 */
namespace Talvidor.App.Controls;

public enum BadgeKind { None, Success, Warning, Error, Info, Restored, Busy, Queued }
public enum RingState { Neutral, Attention, Ready, Progress, Busy }
