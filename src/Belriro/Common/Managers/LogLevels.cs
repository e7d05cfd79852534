/*
 * Lists five log severities, numbered from Debug at 0 up to Fatal at 4.
 */
namespace Belriro.Common.Managers;

public enum LogLevels
{
    Debug,
    Info,
    Warning,
    Error,
    Fatal
}
