using Assets.Scripts.Character;
using Assets.Scripts.Craft;
using HarmonyLib;
using UnityEngine;

namespace WalkableCraft
{
    // Contacts with a craft never knock the character down into ragdoll, so bumping into walls and ceilings while
    // walking inside a moving craft keeps the player on their feet.
    [HarmonyPatch(typeof(CharacterRagdoll), "OnCollisionEnter")]
    internal static class RagdollContactPatch
    {
        static bool Prefix(Collision collision)
        {
            if (Plugin.IgnoreCraftRagdollContacts.Value && collision.collider != null
                && collision.collider.GetComponentInParent<AircraftScript>() != null)
            {
                // Returning false skips the knock-down check for this contact only.
                return false;
            }
            return true;
        }
    }

    // An explosion pushes a knocked-down character as hard as a standing one: each limb gets its share of the blast
    // by its mass, instead of the whole blast.
    [HarmonyPatch(typeof(CharacterRagdoll), "PushLimb")]
    internal static class RagdollBlastPatch
    {
        static void Prefix(CharacterRagdoll __instance, Rigidbody limb, ref Vector3 impulse)
        {
            if (!Plugin.CapRagdollBlast.Value || limb == null)
            {
                return;
            }
            float total = 0f;
            foreach (var l in __instance.Limbs)
            {
                total += l.mass;
            }
            // With every limb given impulse * its share of the mass, all of them move off at the
            // speed the whole standing character would.
            if (total > 0f)
            {
                impulse *= limb.mass / total;
            }
        }
    }
}
