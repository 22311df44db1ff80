/*
 * Three-way result: a window is present, absent, or cannot be determined.
 */
namespace MibeRen.Services;
internal enum LifetimeWindowState
{
    Present,
    Absent,
    Unknown
}
