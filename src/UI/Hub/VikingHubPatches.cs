/*
 * Harmony patches that route the game's inventory screen into the hub dialog and make the game
 * treat the open hub as part of the inventory. The skills-button prefix and the Update hotkey path
 * open the hub instead of the inventory or skills panel. Both hide the inventory while
 * IsTransitioningInventory is set, so the Hide postfix does not close the hub that is about to
 * open. While the hub is open, the Update prefix stops the inventory's own frame logic and closes
 * the hub on death, cutscene or teleport, on the inventory key, or on the hub hotkey; it passes
 * Escape or gamepad B to the dialog. The IsVisible and IsSkillsPanelOpen postfixes report the hub
 * as an open inventory, and a separate Game.IsPaused postfix can pause the game while the hub is
 * open.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingLib.Configuration;

namespace VikingLib.UI.Hub
{
    [HarmonyPatch(typeof(InventoryGui))]
    public static class VikingHubPatches
    {
        /// <summary>
        /// Low priority lets other prefixes run first. If one of them already skipped the original
        /// (__runOriginal false), this prefix returns true and does nothing more, so it never opens
        /// the hub for a click another mod has taken.
        /// </summary>
        [HarmonyPatch(nameof(InventoryGui.OnOpenSkills))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        public static bool PrefixOnOpenSkills(InventoryGui __instance, bool __runOriginal)
        {
            if (!__runOriginal || !ModConfig.ModEnabled.Value)
            {
                return true;
            }

            if (!VikingHubRegistry.HasTabs)
            {
                return true;
            }

            if (Player.m_localPlayer == null)
            {
                return true;
            }

            // Returning false skips the game's own skills panel, because the hub replaces it.
            VikingHubRegistry.OpenHubFromInventory();
            return false;
        }

        /// <summary>
        /// Runs before every InventoryGui.Update. Returning false skips the inventory's frame
        /// logic, so while the hub is open the inventory reacts to no input of its own.
        /// </summary>
        [HarmonyPatch(nameof(InventoryGui.Update))]
        [HarmonyPrefix]
        public static bool PrefixUpdate(InventoryGui __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return true;
            }

            if (VikingHubDialog.IsOpen)
            {
                var player = Player.m_localPlayer;
                if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting())
                {
                    // Closes the hub without restoring the inventory, then lets the original
                    // Update run for this frame.
                    VikingHubDialog.ForceClose(restoreInventory: false);
                    return true;
                }

                bool inventoryToggle = ZInput.GetButtonDown("Inventory") || Input.GetKeyDown(KeyCode.Tab);
                // The hub hotkey is ignored while a text field has focus, so typing that key into
                // a field does not close the hub.
                bool hubHotkey = !IsTypingInInputField()
                    && ModConfig.HubToggleHotkey != null
                    && ModConfig.HubToggleHotkey.Value.IsDown();

                if (inventoryToggle || hubHotkey)
                {
                    VikingHubDialog.ForceClose(restoreInventory: true);
                    // Both buttons are reset after closing, so the press that closed the hub is
                    // not read again by other code checking the same buttons.
                    ZInput.ResetButtonStatus("Inventory");
                    ZInput.ResetButtonStatus("JoyButtonB");
                    return false;
                }

                if (ZInput.GetButtonDown("JoyButtonB") ||
                    ZInput.GetKeyDown(KeyCode.Escape, true) ||
                    Input.GetKeyDown(KeyCode.Escape))
                {
                    // Escape is checked through ZInput and also read directly from Unity input.
                    // Either one goes to the dialog's HandleBackOrClose rather than straight to
                    // ForceClose.
                    VikingHubDialog.Instance?.HandleBackOrClose();
                    ZInput.ResetButtonStatus("JoyButtonB");
                    return false;
                }

                // Any other frame with the hub open still skips the inventory's Update.
                return false;
            }

            // On the frame the hub closed, the inventory's Update is also skipped, so input from
            // that frame is not handled by the inventory as well.
            if (VikingHubDialog.WasClosedThisFrame)
            {
                return false;
            }

            if (ModConfig.ModEnabled.Value &&
                VikingHubRegistry.HasTabs &&
                ModConfig.HubToggleHotkey != null &&
                ModConfig.HubToggleHotkey.Value.IsDown() &&
                CanOpenHubWithHotkey())
            {
                // The flag is set around Hide so PostfixHide skips its ForceClose. The finally
                // block clears the flag even if Hide throws.
                VikingHubDialog.IsTransitioningInventory = true;
                try
                {
                    __instance.Hide();
                }
                finally
                {
                    VikingHubDialog.IsTransitioningInventory = false;
                }

                VikingHubRegistry.OpenHub();
                return false;
            }

            return true;
        }

        [HarmonyPatch(nameof(InventoryGui.Hide))]
        [HarmonyPostfix]
        public static void PostfixHide()
        {
            // Any hide not made by the hub's own transitions also closes the hub, without
            // restoring the inventory.
            if (VikingHubDialog.IsTransitioningInventory)
            {
                return;
            }

            VikingHubDialog.ForceClose(restoreInventory: false);
        }

        [HarmonyPatch(nameof(InventoryGui.IsVisible))]
        [HarmonyPostfix]
        public static void PostfixIsVisible(ref bool __result)
        {
            // The inventory is reported visible both while the hub is open and on the frame it
            // closed, so callers of IsVisible see no one-frame gap.
            if (VikingHubDialog.IsOpen || VikingHubDialog.WasClosedThisFrame)
            {
                __result = true;
            }
        }

        [HarmonyPatch(nameof(InventoryGui.IsSkillsPanelOpen), MethodType.Getter)]
        [HarmonyPostfix]
        public static void PostfixIsSkillsPanelOpen(ref bool __result)
        {
            if (VikingHubDialog.IsOpen)
            {
                __result = true;
            }
        }

        /// <summary>
        /// Returns false when there is no player, or when the player is dead, in a cutscene or
        /// teleporting. It also returns false while chat, console, menu, text input, map text
        /// entry, build search, the text viewer, the store or any focused input field is active.
        /// </summary>
        private static bool CanOpenHubWithHotkey()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting())
            {
                return false;
            }

            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }

            if (Console.IsVisible())
            {
                return false;
            }

            if (Menu.IsVisible())
            {
                return false;
            }

            if (TextInput.IsVisible())
            {
                return false;
            }

            if (Minimap.InTextInput())
            {
                return false;
            }

            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused)
            {
                return false;
            }

            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            {
                return false;
            }

            if (StoreGui.IsVisible())
            {
                return false;
            }

            if (IsTypingInInputField())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when the selected UI object has a focused TextMeshPro or legacy Unity input
        /// field. A missing event system or an empty selection counts as not typing.
        /// </summary>
        private static bool IsTypingInInputField()
        {
            if (EventSystem.current == null)
            {
                return false;
            }

            var obj = EventSystem.current.currentSelectedGameObject;
            if (obj == null)
            {
                return false;
            }

            var tmpInput = obj.GetComponent<TMP_InputField>();
            if (tmpInput != null && tmpInput.isFocused)
            {
                return true;
            }

            var inputField = obj.GetComponent<InputField>();
            return inputField != null && inputField.isFocused;
        }
    }

    /// <summary>
    /// Can turn a false Game.IsPaused into true, but never turns true into false. It does so only
    /// when PauseInSingleplayer is on, the hub is open, a Game instance exists and the game's
    /// private CanPause returns true.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.IsPaused))]
    public static class VikingHubPausePatch
    {
        /// <summary>
        /// The private CanPause method is bound to a delegate once, when the type loads, rather
        /// than looked up by reflection on every IsPaused call.
        /// </summary>
        private static readonly System.Func<bool> s_canPause =
            AccessTools.MethodDelegate<System.Func<bool>>(AccessTools.DeclaredMethod(typeof(Game), "CanPause"));

        [HarmonyPostfix]
        public static void PostfixIsPaused(ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (ModConfig.PauseInSingleplayer == null || !ModConfig.PauseInSingleplayer.Value)
            {
                return;
            }

            if (!VikingHubDialog.IsOpen || Game.instance == null)
            {
                return;
            }

            if (s_canPause != null && s_canPause())
            {
                __result = true;
            }
        }
    }
}
