/*
 * Applies, once, a set of Harmony patches to the local player controller, the interact trigger and
 * the HDRP cull step, so that pushing a payload cart takes over movement, look and item input. The
 * Update transpiler and the look prefix share LastPayloadSteerInput and _steerPlayer: the first
 * records the steer value each time moveInputVector is written, and the second clears it once the
 * player stops pushing. ApplyPayloadSteering is called from outside, turns the body and then calls
 * SyncPayloadLook. EnsureApplied must run before any of this takes effect, and ResetRuntimeState
 * clears the shared fields without removing the patches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Payload;

/*
 * Push control suppression and body steer. While the local player pushes a
 * payload cart, vanilla move input is zeroed right after every
 * moveInputVector write in PlayerControllerB.Update and its horizontal part
 * is kept in LastPayloadSteerInput for A/D body steering. In third-person
 * view the mouse drives the camera orbit instead of vanilla look, and
 * slot, item and pickup input is blocked.
 */
internal static class PayloadPushPatches
{
    /// <summary>
    /// Horizontal input at or below this magnitude counts as no steer. For example, raw.x = 0.0005
    /// gives 0, while raw.x = -0.7 passes through as -0.7.
    /// </summary>
    private const float MoveDeadzone = 0.001f;
    /// <summary>
    /// Scales the raw look delta before the player's sensitivity is applied. For example, a raw
    /// delta of (100, 0) becomes (0.8, 0) before it is multiplied by lookSensitivity.
    /// </summary>
    private const float LookScale = 0.008f;

    private static Harmony _harmony;
    /// <summary>
    /// Guards EnsureApplied so that a second call cannot patch the same methods twice.
    /// </summary>
    private static bool _applied;

    // Raw horizontal move input for A/D body steering; published each frame
    // the local pusher is pushing.
    private static PlayerControllerB _steerPlayer;
    /// <summary>
    /// Always lies in [-1, 1]. The move clamp returns early when the player is not pushing, so the
    /// last value would remain until HandlePayloadLook, ApplyPayloadSteering's menu branch or
    /// ResetRuntimeState sets it to 0.
    /// </summary>
    internal static float LastPayloadSteerInput { get; private set; }

    /// <summary>
    /// One-shot log flags. ResetRuntimeState re-arms them so each new session logs once.
    /// </summary>
    private static bool _lookLogged;
    private static bool _moveClampLogged;

    internal static void EnsureApplied()
    {
        if (_applied)
        {
            return;
        }

        // The flag is set before any patching, so even a run in which every group is skipped
        // counts as applied and is not retried.
        _applied = true;
        long start = Stopwatch.GetTimestamp();
        _harmony = new Harmony("com.zenririx.company.payloadpush");
        // Each patch group is applied on its own, so a failing group is
        // skipped and logged without taking the others down.
        TryPatch(typeof(PayloadMoveInputPatch), "PlayerControllerB.Update moveInputVector cart-owned movement transpiler");
        TryPatch(typeof(PayloadLookInputPatch), "PlayerControllerB.PlayerLookInput payload look suppression prefix");
        TryPatch(typeof(PayloadSecondaryUsePatch), "PlayerControllerB.ItemSecondaryUse_performed payload view prefix");
        TryPatch(typeof(PayloadScrollSlotPatch), "PlayerControllerB.ScrollMouse_performed payload slot scroll prefix");
        TryPatch(typeof(PayloadUtilitySlotPatch), "PlayerControllerB.UseUtilitySlot_performed payload slot switch prefix");
        TryPatch(typeof(PayloadGrabObjectPatch), "PlayerControllerB.BeginGrabObject payload item pickup prefix");
        TryPatch(typeof(PayloadPocketTriggerPatch), "InteractTrigger.Interact payload two-handed pocket prefix");
        TryPatch(typeof(PayloadActivateItemPatch), "PlayerControllerB.ActivateItem_performed payload item use prefix");
        TryPatch(typeof(PayloadTertiaryUsePatch), "PlayerControllerB.ItemTertiaryUse_performed payload item use prefix");
        TryPatch(typeof(PayloadQEInteractPatch), "PlayerControllerB.QEItemInteract_performed payload item use prefix");
        TryPatch(typeof(PayloadInspectItemPatch), "PlayerControllerB.InspectItem_performed payload item inspect prefix");
        TryPatch(typeof(PayloadDamageDropPatch), "PlayerControllerB.DamagePlayer payload damage drop postfix");
        TryPatch(typeof(PayloadThirdPersonCullPatch), "HDRenderPipeline.TryCull payload third-person body cull bracket");
        // Runs directly rather than through TryPatch, so an exception thrown here reaches the
        // caller.
        PayloadFirstPersonViewCompat.Install();
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Timing] Payload push patches applied in {ToMilliseconds(Stopwatch.GetTimestamp() - start):0.00}ms.");
    }

    private static double ToMilliseconds(long ticks)
    {
        // Converts Stopwatch ticks to milliseconds. For example, with Frequency = 10,000,000,
        // 25,000 ticks gives 2.5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Clears only the runtime fields. The Harmony patches stay installed and _applied stays true.
    /// </summary>
    internal static void ResetRuntimeState()
    {
        _steerPlayer = null;
        LastPayloadSteerInput = 0f;
        _lookLogged = false;
        _moveClampLogged = false;
    }

    private static void TryPatch(Type patchType, string label)
    {
        try
        {
            // PatchAll with a type applies only the annotated patch class passed in, which is what
            // lets each group fail on its own.
            _harmony.PatchAll(patchType);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Patches] Applied {label}.");
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Payload.Patches] Skipped {label}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // Injects a call to ClampMoveInputForPayload right after every
    // moveInputVector write in PlayerControllerB.Update.
    private static IEnumerable<CodeInstruction> InjectMoveClamp(IEnumerable<CodeInstruction> instructions)
    {
        // Buffering the input lets the loop below yield each original instruction followed by any
        // injected ones.
        List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
        FieldInfo moveInputField = AccessTools.Field(typeof(PlayerControllerB), "moveInputVector");
        MethodInfo clampMethod = AccessTools.Method(typeof(PayloadPushPatches), nameof(ClampMoveInputForPayload));
        int injected = 0;
        for (int i = 0; i < codes.Count; i++)
        {
            yield return codes[i];
            // Matches every store to moveInputVector, so an Update with two such writes gets two
            // clamp calls.
            if (codes[i].opcode == OpCodes.Stfld && Equals(codes[i].operand, moveInputField))
            {
                // Loads 'this' (the PlayerControllerB) as the static method's argument. Stfld has
                // already consumed its operands, so the stack is balanced again after the call.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, clampMethod);
                injected++;
            }
        }

        // This method is an iterator, so the count is logged only after Harmony has enumerated the
        // whole sequence.
        if (injected > 0)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Patches] Injected payload cart-owned movement clamp after {injected} moveInputVector write(s).");
        }
        else
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.Payload.Patches] PlayerControllerB.Update cart-owned movement transpiler found no moveInputVector writes; cart movement suppression inactive.");
        }
    }

    private static void ClampMoveInputForPayload(PlayerControllerB player)
    {
        if (!PayloadCartController.IsLocalPlayerPushingPayload(player))
        {
            return;
        }

        Vector2 raw = player.moveInputVector;
        // Keeps the x axis as steer, clamped to [-1, 1]. For example, 1.3 becomes 1 and 0.0005
        // becomes 0.
        LastPayloadSteerInput = Mathf.Abs(raw.x) > MoveDeadzone ? Mathf.Clamp(raw.x, -1f, 1f) : 0f;
        _steerPlayer = player;
        if (Mathf.Abs(raw.x) > MoveDeadzone && !_moveClampLogged)
        {
            _moveClampLogged = true;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Controls] Vanilla movement suppressed for cart motor; rawMove={raw}.");
        }

        // Zeroes both axes right after the write, so the code that follows in Update sees no
        // forward, back or strafe input while pushing.
        player.moveInputVector = Vector2.zero;
    }

    // Returns false when the third-person payload look replaces vanilla look.
    private static bool HandlePayloadLook(PlayerControllerB player)
    {
        if (!PayloadCartController.IsLocalPlayerPushingPayload(player))
        {
            if (_steerPlayer == player)
            {
                // Release any stale steer bias if this patch no longer owns input.
                _steerPlayer = null;
                LastPayloadSteerInput = 0f;
            }

            return true;
        }

        // ShouldLetVanillaHandleLook dereferences player, so a null player is passed to vanilla
        // before that call.
        if (player == null)
        {
            return true;
        }

        if (ShouldLetVanillaHandleLook(player))
        {
            return true;
        }

        // Pushing in first-person view keeps the vanilla mouse look.
        if (!PayloadCartController.LocalAttachedCart.IsThirdPersonView)
        {
            return true;
        }

        // These states skip vanilla look and the payload look alike, so the view stays still.
        if ((player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
            || player.inSpecialMenu
            || (StartOfRound.Instance != null && StartOfRound.Instance.newGameIsLoading)
            || player.disableLookInput)
        {
            return false;
        }

        Vector2 look = player.playerActions.Movement.Look.ReadValue<Vector2>() * LookScale;
        if (IngamePlayerSettings.Instance != null)
        {
            look *= IngamePlayerSettings.Instance.settings.lookSensitivity;
            // flipCamera negates x and invertYAxis negates y, so both settings can apply at once.
            if (IngamePlayerSettings.Instance.flipCamera)
            {
                look.x = -look.x;
            }

            if (IngamePlayerSettings.Instance.settings.invertYAxis)
            {
                look.y *= -1f;
            }
        }

        if (StartOfRound.Instance != null)
        {
            // Published per frame. For example, a magnitude of 0.8 at a deltaTime of 0.016 gives
            // 0.0128.
            StartOfRound.Instance.playerLookMagnitudeThisFrame = look.magnitude * Time.deltaTime;
        }

        if (!_lookLogged)
        {
            _lookLogged = true;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload.Controls] Payload look override engaged: mouse drives camera orbit; A/D owns body steering.");
        }

        return false;
    }

    /// <summary>
    /// Returns true for objects this client does not drive: not the owner, not player-controlled,
    /// or the server's non-host object, unless it is a testing player. It also returns true for
    /// free camera, inspecting, dead, jetpack and shock-minigame states. During a special interact
    /// animation it returns true only for ladder climbing, clampLooking or a vehicle animation; any
    /// other special animation is left to the payload code.
    /// </summary>
    private static bool ShouldLetVanillaHandleLook(PlayerControllerB player)
    {
        if (!player.IsOwner || !player.isPlayerControlled || (player.IsServer && !player.isHostPlayerObject))
        {
            if (!player.isTestingPlayer)
            {
                return true;
            }
        }

        if (player.isFreeCamera || player.IsInspectingItem || player.isPlayerDead)
        {
            return true;
        }

        if (player.jetpackControls || player.disablingJetpackControls || player.inShockingMinigame)
        {
            return true;
        }

        if (player.inSpecialInteractAnimation)
        {
            return player.isClimbingLadder || player.clampLooking || player.inVehicleAnimation;
        }

        return false;
    }

    // Turns the pusher's body toward the yaw chosen by PayloadPushLook.BodyYaw,
    // then sends the body rotation the way vanilla does.
    internal static void ApplyPayloadSteering(PlayerControllerB player)
    {
        // The pushing check runs before the null check, mirroring HandlePayloadLook.
        if (!PayloadCartController.IsLocalPlayerPushingPayload(player) || player == null)
        {
            return;
        }

        if (ShouldLetVanillaHandleLook(player))
        {
            return;
        }

        if ((player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
            || player.inSpecialMenu
            || (StartOfRound.Instance != null && StartOfRound.Instance.newGameIsLoading)
            || player.disableLookInput)
        {
            // Drops the steer bias while a menu or disabled look blocks input. _steerPlayer itself
            // is not cleared here.
            LastPayloadSteerInput = 0f;
            return;
        }

        PayloadCartController cart = PayloadCartController.LocalAttachedCart;
        if (cart != null)
        {
            // Falls back to the root transform when no separate body transform is set.
            Transform body = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
            Vector3 euler = body.eulerAngles;
            // BodyYaw gets the current body yaw, the cart's yaw, the view mode and whether a
            // driver handle offset exists for this player. The body is rewritten only when the yaw
            // actually changes.
            float yaw = PayloadPushLook.BodyYaw(euler.y, cart.transform.eulerAngles.y, cart.IsThirdPersonView,
                cart.TryGetDriverHandleOffset(player, out _));
            if (yaw != euler.y)
            {
                body.eulerAngles = new Vector3(euler.x, yaw, euler.z);
            }
        }

        // Runs even when no cart is attached, so the rotation sync still goes out.
        SyncPayloadLook(player);
    }

    // Vanilla body rotation messaging: at most every 0.05s and only when the
    // rotation changed by more than 1.5 degrees.
    internal static void SyncPayloadLook(PlayerControllerB player)
    {
        // Skips testing players, and a server with no connected players, since there is no one to
        // send the rotation to.
        if (player.isTestingPlayer || (player.IsServer && player.playersManager != null && player.playersManager.connectedPlayersAmount < 1))
        {
            return;
        }

        // Returns until the interval exceeds 0.05. After that, this method resets it to 0, so a
        // send is considered at most once per interval.
        if (player.updatePlayerLookInterval <= 0.05f)
        {
            return;
        }

        player.updatePlayerLookInterval = 0f;
        Transform body = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
        // Compares sums. For example, with cameraUp 10, an old yaw of 90 and a new yaw of 92, the
        // sums are 100 and 102; the difference of 2 exceeds 1.5, so the RPC is sent. The test
        // reads world eulerAngles.y, but localEulerAngles.y is what gets sent and stored.
        if (player.playersManager != null && !player.playersManager.newGameIsLoading
            && Mathf.Abs(player.oldCameraUp + player.previousYRot - (player.cameraUp + body.eulerAngles.y)) > 1.5f)
        {
            // Both casts to short truncate fractional degrees.
            player.UpdatePlayerRotationServerRpc((short)player.cameraUp, (short)body.localEulerAngles.y);
            player.oldCameraUp = player.cameraUp;
            player.previousYRot = body.localEulerAngles.y;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    private static class PayloadMoveInputPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return InjectMoveClamp(instructions);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    private static class PayloadLookInputPatch
    {
        /// <summary>
        /// Returning false skips vanilla PlayerLookInput for the frame.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return HandlePayloadLook(__instance);
        }
    }

    // A local pusher who loses health lets go of the cart.
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    private static class PayloadDamageDropPatch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance, out int __state)
        {
            // Records health before the damage is applied. A null instance stores 0, and the
            // postfix then returns early on its null check.
            __state = __instance != null ? __instance.health : 0;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, int __state)
        {
            // Detaches only when health actually fell, for example from 100 to 80. Damage that
            // leaves health unchanged keeps the push.
            if (__instance == null || __instance.health >= __state || !PayloadCartController.IsLocalPlayerPushingPayload(__instance))
            {
                return;
            }

            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Controls] Local pusher took damage (health {__state}->{__instance.health}); requesting cart detach.");
            PayloadCartController.LocalAttachedCart.RequestDetach();
        }
    }

    // Secondary item use toggles the third-person push view.
    [HarmonyPatch(typeof(PlayerControllerB), "ItemSecondaryUse_performed")]
    private static class PayloadSecondaryUsePatch
    {
        /// <summary>
        /// Always returns false while pushing, so vanilla secondary use never runs then. The view
        /// toggles only on a performed callback with no chat, terminal, menu or special-animation
        /// state.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            if (!PayloadCartController.IsLocalPlayerPushingPayload(__instance))
            {
                return true;
            }

            if (context.performed
                && !__instance.isTypingChat
                && !__instance.inTerminalMenu
                && !__instance.inSpecialMenu
                && !__instance.inSpecialInteractAnimation
                && !__instance.disableLookInput
                && (__instance.quickMenuManager == null || !__instance.quickMenuManager.isMenuOpen))
            {
                PayloadCartController.LocalAttachedCart.ToggleLocalView();
            }

            return false;
        }
    }

    // Slot scrolling is blocked while pushing, except inside the terminal.
    [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
    private static class PayloadScrollSlotPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return __instance.inTerminalMenu || !PayloadCartController.IsLocalPlayerPushingPayload(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UseUtilitySlot_performed")]
    private static class PayloadUtilitySlotPatch
    {
        /// <summary>
        /// Switching the utility slot is blocked for as long as the local player pushes.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !PayloadCartController.IsLocalPlayerPushingPayload(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    private static class PayloadGrabObjectPatch
    {
        /// <summary>
        /// The decision belongs to the cart controller, so this can block pickup in cases the
        /// controller decides, not only while pushing.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !PayloadCartController.BlocksItemGrab(__instance);
        }
    }

    /// <summary>
    /// Targets the Interact overload that takes one Transform. __0 binds that first argument by
    /// position.
    /// </summary>
    [HarmonyPatch(typeof(InteractTrigger), "Interact", new Type[] { typeof(Transform) })]
    private static class PayloadPocketTriggerPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(InteractTrigger __instance, Transform __0)
        {
            return !PayloadCartController.RefusesTrigger(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
    private static class PayloadActivateItemPatch
    {
        /// <summary>
        /// This and the three patches that follow block item use, tertiary use, Q/E interact and
        /// inspect for the whole push by skipping the vanilla handler.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !PayloadCartController.IsLocalPlayerPushingPayload(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ItemTertiaryUse_performed")]
    private static class PayloadTertiaryUsePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !PayloadCartController.IsLocalPlayerPushingPayload(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "QEItemInteract_performed")]
    private static class PayloadQEInteractPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !PayloadCartController.IsLocalPlayerPushingPayload(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "InspectItem_performed")]
    private static class PayloadInspectItemPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !PayloadCartController.IsLocalPlayerPushingPayload(__instance);
        }
    }

    // The prefix swaps in the third-person cull state for the camera; the
    // finalizer restores it even when culling throws.
    [HarmonyPatch(typeof(HDRenderPipeline), "TryCull")]
    private static class PayloadThirdPersonCullPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Camera camera, out PayloadThirdPersonView.CullSwapState __state)
        {
            // The state written here is handed by Harmony to the finalizer of the same call.
            PayloadThirdPersonView.BeforeCameraCull(camera, out __state);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, PayloadThirdPersonView.CullSwapState __state)
        {
            // Runs whether or not TryCull threw. Returning __exception passes on the original
            // exception, or null when there was none.
            PayloadThirdPersonView.AfterCameraCull(__state);
            return __exception;
        }
    }
}
