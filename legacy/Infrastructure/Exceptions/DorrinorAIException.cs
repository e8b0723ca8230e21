/*
 * Declares an internal exception type that carries a message and can also wrap the exception that
 * caused it.
 */
namespace Dorrinor.AI.Infrastructure.Exceptions;

/// <summary>
/// 自定义异常类
/// </summary>
internal class DorrinorAIException : Exception
{
    public DorrinorAIException(string message) : base(message) { }
    public DorrinorAIException(string message, Exception innerException)
        : base(message, innerException) { }
}
