/*
 * Forces gameplay input off for the local player while ModalGameplayInput.Blocked is set. It makes
 * both TakeInput checks report false and clears every movement and action argument before
 * SetControls runs.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace DradaFen.Input
{
 [HarmonyPatch(typeof(PlayerController),nameof(PlayerController.TakeInput),new Type[]{typeof(bool)})]
 internal static class ModalControllerInputPatch
 {
  // Last priority makes this postfix run after other postfixes, so its false overrides whatever
  // they set.
  [HarmonyPostfix][HarmonyPriority(Priority.Last)]
  private static void Postfix(ref bool __result){if(ModalGameplayInput.Blocked)__result=false;}
 }
 [HarmonyPatch(typeof(Player),nameof(Player.TakeInput))]
 internal static class ModalPlayerInputPatch
 {
  [HarmonyPostfix][HarmonyPriority(Priority.Last)]
  private static void Postfix(Player __instance,ref bool __result){if(__instance==Player.m_localPlayer&&ModalGameplayInput.Blocked)__result=false;}
 }
 [HarmonyPatch(typeof(Player),nameof(Player.SetControls))]
 internal static class ModalControlsPatch
 {
  /// <summary>
  /// Being a prefix, it rewrites the ref arguments before SetControls reads them, so the body sees
  /// zero movement and no actions.
  /// </summary>
  [HarmonyPrefix][HarmonyPriority(Priority.Last)]
  private static void Prefix(Player __instance,ref Vector3 movedir,ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold,ref bool block,ref bool blockHold,ref bool jump,ref bool crouch,ref bool run,ref bool autoRun,ref bool dodge){if(__instance!=Player.m_localPlayer||!ModalGameplayInput.Blocked)return;movedir=Vector3.zero;attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=jump=crouch=run=autoRun=dodge=false;}
 }
}
