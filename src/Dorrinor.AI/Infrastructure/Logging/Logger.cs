using System.Collections.Concurrent;

namespace Dorrinor.AI.Infrastructure.Logging;

/// <summary>
/// 简易内部日志器，通过 Enable/Disable 控制开关
/// 默认关闭（不输出任何内容）
/// </summary>
static class Logger
{
    /// <summary>
    /// Off by default, so nothing is written until Enable is called. The flag is a plain static,
    /// shared by every caller in the process.
    /// </summary>
    static bool _enabled = false;

    /// <summary>
    /// 启用日志
    /// </summary>
    public static void Enable() => _enabled = true;

    /// <summary>
    /// 禁用日志
    /// </summary>
    public static void Disable() => _enabled = false;

    /// <summary>
    /// 输出 INFO 级别日志
    /// </summary>
    public static void Info(string message)
    {
        if (_enabled)
        {
            // Timestamp is local time-of-day only, e.g. "[INFO] 14:03:07.512 started".
            Console.WriteLine($"[INFO] {DateTime.Now:HH:mm:ss.fff} {message}");
        }
    }

    /// <summary>
    /// 输出 ERROR 级别日志
    /// </summary>
    public static void Error(string message)
    {
        if (_enabled)
        {
            Console.WriteLine($"[ERROR] {DateTime.Now:HH:mm:ss.fff} {message}");
        }
    }

    /// <summary>
    /// 输出带异常的 ERROR 级别日志
    /// </summary>
    public static void Error(string message, Exception ex)
    {
        if (_enabled)
        {
            Console.WriteLine($"[ERROR] {DateTime.Now:HH:mm:ss.fff} {message}");
            // Writes the full exception text, including stack trace, on its own line.
            Console.WriteLine($"[ERROR] Exception: {ex}");
        }
    }

    /// <summary>
    /// 输出 DEBUG 级别日志
    /// </summary>
    public static void Debug(string message)
    {
        if (_enabled)
        {
            Console.WriteLine($"[DEBUG] {DateTime.Now:HH:mm:ss.fff} {message}");
        }
    }
}
