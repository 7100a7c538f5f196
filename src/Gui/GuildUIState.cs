using System;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 길드/파티 관련 커스텀 창의 전역 열림 상태 공유 플래그.
    ///
    /// 열린 커스텀 창의 수를 세어, 다른 클래스가
    /// "커스텀 창이 열려 있는지"를 물을 수 있게 한다.
    /// 동작을 바꾸지 않고 이 정보만 제공한다.
    /// </summary>
    internal static class GuildUIState
    {
        private static int s_openCount;
        internal static bool IsAnyWindowOpen => s_openCount > 0;
        internal static void NotifyOpened() => s_openCount++;
        /// <summary>
        /// Clamped at zero, so extra close calls cannot hide a later open window from
        /// IsAnyWindowOpen.
        /// </summary>
        internal static void NotifyClosed() => s_openCount = Math.Max(0, s_openCount - 1);
    }
}
