using System;
using System.Collections.Generic;
using System.Threading;

namespace Dorrinor.AI.Infrastructure.Services.Realtime;

/// <summary>
/// 实时音频源接口，用于解耦音频捕获与转写逻辑
/// </summary>
public interface IRealtimeAudioSource : IAsyncDisposable
{
    /// <summary>
    /// 获取音频数据流
    /// </summary>
    IAsyncEnumerable<byte[]> GetAudioChunksAsync(CancellationToken cancellationToken = default);
}
