using System;

namespace Dorrinor.AI.Infrastructure.Exceptions;

/// <summary>
/// DorrinorAI 统一异常类，封装底层技术异常
/// </summary>
public class DorrinorAIException : Exception
{
    /// <summary>
    /// 默认构造函数
    /// </summary>
    public DorrinorAIException()
    {
    }

    /// <summary>
    /// 带消息的构造函数
    /// </summary>
    public DorrinorAIException(string message) : base(message)
    {
    }

    /// <summary>
    /// 带消息和内部异常的构造函数
    /// </summary>
    public DorrinorAIException(string message, Exception innerException) 
        : base(message, innerException)
    {
    }
}
