/*
 * Holds one GPU's details; VramGb divides VramBytes by 1024 three times.
 */
namespace Branetor.Services;

public sealed record GpuInfo(string Name, long VramBytes, bool IsDedicated)
{
    public double VramGb => VramBytes / 1024.0 / 1024 / 1024;
}
