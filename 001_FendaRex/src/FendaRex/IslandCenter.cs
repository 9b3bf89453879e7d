using System;

namespace FendaRex;

/// <summary>
/// 灵动岛控制中心：维护当前 <see cref="IslandEvent"/> 的运行时单例。
/// 记录发布时间戳。
/// </summary>
internal sealed class IslandCenter
{
    /// <summary>当前活跃事件；为 <c>null</c> 表示无事件。</summary>
    public IslandEvent? Current { get; private set; }

    /// <summary>状态变化通知，传递最新事件（可能为 <c>null</c>）。</summary>
    public event Action<IslandEvent?>? Changed;

    /// <summary>发布一条灵动岛事件，覆盖当前事件。</summary>
    public void Post(IslandEvent e)
    {
        Current = e;
        // Stamped before Changed fires, so handlers already see this post's time alongside the new
        // Current.
        PostedAt = DateTimeOffset.UtcNow;
        Changed?.Invoke(e);
    }

    /// <summary>清除当前事件。</summary>
    public void Clear()
    {
        // PostedAt is left unchanged, so after clearing it still holds the last post's time.
        Current = null;
        Changed?.Invoke(null);
    }

    /// <summary>最近一次发布的 UTC 时间戳。</summary>
    public DateTimeOffset PostedAt { get; private set; } = DateTimeOffset.MinValue;

    #region 全局单例

    /// <summary>唯一共享实例。</summary>
    public static IslandCenter Shared { get; } = new IslandCenter();

    #endregion
}
