/*
 * Carries one progress report: the stage, amounts done and total, and throughput.
 */
namespace ZenreLio.Launcher;
public readonly record struct InstallProgress(InstallStage Stage, long Done, long Total, double BytesPerSecond);
