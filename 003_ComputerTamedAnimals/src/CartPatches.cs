/*
 * Harmony patches that make the game's cart (Vagon), and any WearNTear carrying a CartHarness,
 * defer to that harness. The Awake postfix adds the harness. The other patches read its link state
 * to extend the hover text, turn interaction into a detach request, report the cart as in use,
 * decide attachment for the harness's own anchor, suppress native detach, draw the rope to the
 * animal and block damage. When an object has no harness, every patch leaves the game's behaviour
 * unchanged.
 */
using HarmonyLib; using UnityEngine;
namespace Computer.TamedAnimals {
/// <summary>
/// The GetComponent check stops a second harness being added, and only carts whose ZNetView exists
/// and reports valid get one.
/// </summary>
[HarmonyPatch(typeof(Vagon), "Awake")] internal static class CartAwakePatch { [HarmonyPostfix] private static void Postfix(Vagon __instance) { if (!Plugin.Settings.Carts || __instance.GetComponent<CartHarness>()) return; ZNetView view=__instance.GetComponent<ZNetView>(); if (view && view.IsValid()) __instance.gameObject.AddComponent<CartHarness>(); } }
[HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))] internal static class CartHoverPatch { [HarmonyPostfix] private static void Postfix(Vagon __instance, ref string __result) { CartHarness harness=__instance.GetComponent<CartHarness>(); if (harness) __result += "\n[<color=yellow>"+Plugin.Settings.HitchKey+"</color>] "+(harness.HasLink?"Detach animal":"Hitch selected animal"); } }
/// <summary>
/// While linked, the original Interact never runs: a tap from a Player requests detach and returns
/// true, while a hold returns false, so the cart cannot be grabbed by hand.
/// </summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))] internal static class CartInteractPatch { [HarmonyPrefix] private static bool Prefix(Vagon __instance, Humanoid character, bool hold, ref bool __result) { CartHarness harness=__instance.GetComponent<CartHarness>(); if (!harness || !harness.HasLink) return true; if (!hold && character is Player player) harness.RequestDetach(player); __result=!hold; return false; } }
/// <summary>
/// OR-ing keeps the cart reported as in use while linked, even when the game's own check says it is
/// free.
/// </summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.InUse))] internal static class CartInUsePatch { [HarmonyPostfix] private static void Postfix(Vagon __instance, ref bool __result) { CartHarness harness=__instance.GetComponent<CartHarness>(); __result|= harness && harness.HasLink; } }
/// <summary>
/// Only for the harness's own anchor does IsConnected decide attachment; any other object falls
/// through to the game's check.
/// </summary>
[HarmonyPatch(typeof(Vagon), "CanAttach")] internal static class CartCanAttachPatch { [HarmonyPrefix] private static bool Prefix(Vagon __instance, GameObject go, ref bool __result) { CartHarness harness=__instance.GetComponent<CartHarness>(); if (!harness || !harness.IsOurAnchor(go)) return true; __result=harness.IsConnected; return false; } }
/// <summary>
/// Native Detach is skipped only while a link exists.
/// </summary>
[HarmonyPatch(typeof(Vagon), "Detach")] internal static class CartDetachPatch { [HarmonyPrefix] private static bool Prefix(Vagon __instance) { return !__instance.GetComponent<CartHarness>() || !__instance.GetComponent<CartHarness>().HasLink; } }
/// <summary>
/// Running after the original LateUpdate lets these positions replace its rope. The animal is found
/// through the ZDOID stored under "CTA.Animal" in the harness's ZDO, and the rope is bent through
/// its hitch point. If that animal is not loaded or cannot pull, the rope is left as the game set
/// it.
/// </summary>
[HarmonyPatch(typeof(Vagon), "LateUpdate")] internal static class CartRopePatch { [HarmonyPostfix] private static void Postfix(Vagon __instance, LineRenderer ___m_lineRenderer) { CartHarness harness=__instance.GetComponent<CartHarness>(); if (!harness || !harness.HasLink || !___m_lineRenderer) return; GameObject gameObject=ZNetScene.instance.FindInstance(harness.View.GetZDO().GetZDOID("CTA.Animal")); AnimalCompanion animal=gameObject ? gameObject.GetComponent<AnimalCompanion>() : null; if (!animal || !animal.CanPull || !__instance.m_lineAttachPoints0 || !__instance.m_lineAttachPoints1) return; ___m_lineRenderer.enabled=true; ___m_lineRenderer.SetPosition(0, __instance.m_lineAttachPoints0.position); ___m_lineRenderer.SetPosition(1, animal.HitchPosition); ___m_lineRenderer.SetPosition(2, __instance.m_lineAttachPoints1.position); } }
/// <summary>
/// The patch covers every WearNTear, but damage is refused, with ApplyDamage returning false, only
/// on objects whose harness reports Protects.
/// </summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))] internal static class AttachedCartDamagePatch { [HarmonyPrefix] private static bool Prefix(WearNTear __instance, ref bool __result) { CartHarness harness=__instance.GetComponent<CartHarness>(); if (!harness || !harness.Protects) return true; __result=false; return false; } }
}
