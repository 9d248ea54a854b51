/*
 * Startup entry origins, security health states and recommendation kinds used by monitoring.
 */
namespace Talvidor.App.Monitoring;
public enum StartupSource{UserRegistry,MachineRegistry,MachineRegistry32,UserFolder,CommonFolder}
public enum SecurityHealth{Unknown,Protected,NotMonitored,AttentionNeeded,Snoozed}
public enum RecommendationKind{StartupApps,BackgroundRecording,GameMode,PowerPlan,Dns}
