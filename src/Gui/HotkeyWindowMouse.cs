using System;
using UnityEngine;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 길드/파티 커스텀 창(PartyBrowserUI/GuildBrowserUI/GuildInfoUI)을 연 직후
    /// 인벤토리 화면을 함께 띄워 마우스 커서가 보이게 하고, 창이 모두 닫히면
    /// 이 관리자가 연 인벤토리만 다시 닫는다.
    /// </summary>
    internal static class HotkeyWindowMouse
    {
        /// <summary>
        /// True only while the visible inventory was opened here. Otherwise Tick hides nothing.
        /// </summary>
        private static bool s_openedInventory;  // 이 관리자가 인벤토리를 열었는지 추적

        private static bool AnyWindowOpen =>
            PartyBrowserUI.IsOpen || GuildBrowserUI.IsOpen || GuildInfoUI.IsOpen;

        /// <summary>
        /// 커스텀 창이 새로 열린 직후 호출. 인벤토리가 이미 열려 있거나
        /// 기술창이 열려 있으면 호출하지 않는다.
        /// </summary>
        public static void OpenInventoryForMouse()
        {
            // When no custom window is open, no cursor is needed.
            if (!AnyWindowOpen) return;
            try
            {
                var gui = InventoryGui.instance;
                if (gui == null || InventoryGui.IsVisible()) return;
                // While the skill tree is open, the inventory is left to it.
                if (Plugin.IsSkillTreeOpen) return;  // 기술창 소유 시 그쪽에 맡긴다
                gui.Show(null, 1);  // 1 = character 탭 (인벤토리)
                s_openedInventory = true;
            }
            catch (Exception e)
            {
                // 폴백: InventoryGui 열기 실패 시에도 창은 표시됨. 인벤토리만 안 열림.
                Plugin.Log?.LogWarning("[HotkeyWindow] 인벤토리 자동 열기 실패 (창은 그대로 표시됨): " + e.Message);
            }
        }

        /// <summary>
        /// 모든 커스텀 창이 사라졌으면 이 관리자가 연 인벤토리를 닫는다.
        /// </summary>
        public static void Tick()
        {
            if (!s_openedInventory || AnyWindowOpen) return;
            // Cleared before hiding, so a failing Hide is not retried on every later Tick.
            s_openedInventory = false;
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[HotkeyWindow] 인벤토리 닫기 실패: " + e.Message);
            }
        }

    }
}
