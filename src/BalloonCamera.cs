/*
 * A Harmony transpiler rewrites the three GameCamera methods. Each call they make to
 * Physics.SphereCast, Physics.Raycast or Physics.CheckSphere is redirected to the static method of
 * the same name here that has the same parameter types. The replacements run the all-hits or
 * overlap form of the query and ignore balloon colliders when they decide the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;


/// <summary>
/// Keeps the regular camera from being obstructed by the balloon.
/// The physics queries made by the camera's obstruction and near clipping
/// checks are redirected to versions that skip colliders belonging to a
/// balloon or its anchor contact, so every other surface still blocks the camera.
/// </summary>
internal static class BalloonCamera
{

  /// <summary>
  /// A null or destroyed collider never blocks.
  /// </summary>
  private static bool Blocks(Collider collider) =>
    collider &&
    !collider.GetComponentInParent<BalloonFlight>() &&
    !collider.GetComponentInParent<BalloonAnchorContact>();


  /// <summary>
  /// Returns the nearest hit that blocks; when two hits are at the same distance, the first one
  /// wins. For example, a balloon hit at 2 and a rock hit at 5 give the rock at 5. An empty array
  /// gives false and a default hit.
  /// </summary>
  private static bool Closest(RaycastHit[] hits, out RaycastHit hit)
  {
    hit = default;
    var distance = float.MaxValue;
    bool found = false;
    foreach (var candidate in hits)
    {
      if (!Blocks(candidate.collider) || candidate.distance >= distance)
        continue;
      hit = candidate;
      distance = candidate.distance;
      found = true;
    }
    return found;
  }


  /// <summary>
  /// UseGlobal matches the default that the single-hit Physics overloads use, so triggers are
  /// treated the same way as in the call being replaced.
  /// </summary>
  internal static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float distance, int mask) =>
      Closest(
          Physics.SphereCastAll(
            origin,
            radius,
            direction,
            distance,
            mask,
            QueryTriggerInteraction.UseGlobal
          ),
          out hit
      );


  internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask) =>
      Closest(
       Physics.RaycastAll(
         origin,
         direction,
         distance,
         mask,
         QueryTriggerInteraction.UseGlobal
       ),
       out hit
      );


  /// <summary>
  /// Reports true as soon as any overlapping collider blocks, and false when nothing overlaps.
  /// </summary>
  internal static bool CheckSphere(Vector3 position, float radius, int mask)
  {
    foreach (var collider in Physics.OverlapSphere(
      position,
      radius,
      mask,
      QueryTriggerInteraction.UseGlobal
    ))
    {
      if (Blocks(collider))
        return true;
    }
    return false;
  }


  [HarmonyPatch]
  private static class ObstructionQueries
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      foreach (var method in AccessTools.GetDeclaredMethods(typeof(GameCamera)))
      {
        if (method.Name is "RayTestPoint" or "RayTest" or "UpdateNearClipping")
          yield return method;
      }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      foreach (var instruction in instructions)
      {
        // Only direct call instructions are matched.
        if (instruction.opcode == OpCodes.Call
          && instruction.operand is MethodInfo method
          && method.DeclaringType == typeof(Physics))
        {
          if (method.Name is "SphereCast" or "Raycast" or "CheckSphere")
          {
            // The parameter types, including the by-reference type of an out hit, must exactly
            // match an overload declared here.
            var parameters = method.GetParameters();
            var types = new Type[parameters.Length];
            for (int i = 0; i < types.Length; i++)
              types[i] = parameters[i].ParameterType;

            var replacement = AccessTools.Method(
              typeof(BalloonCamera),
              method.Name,
              types
            );

            // When no matching overload exists, patching fails with an exception instead of
            // leaving the unfiltered query in place.
            if (replacement == null)
              throw new InvalidOperationException($"Unsupported camera query: {method}");

            instruction.operand = replacement;
          }
        }

        yield return instruction;
      }
    }
  }
}
