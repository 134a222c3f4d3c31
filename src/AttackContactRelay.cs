/*
 * Each physics step's trigger overlap reaches Stay only while both delegates are assigned,
 * CanRelay returns true, and the other collider carries a PlayerTrigger component.
 */
using UnityEngine;

namespace TorraTix
{
    // Forwards trigger contacts with players from an attack collider.
    internal sealed class AttackContactRelay : MonoBehaviour
    {
        internal System.Action<Collider> Stay;
        internal System.Func<bool> CanRelay;

        private void OnTriggerStay(Collider other)
        {
            if (Stay == null || CanRelay == null || !CanRelay())
            {
                return;
            }
            if (!other.GetComponent<PlayerTrigger>())
            {
                return;
            }
            Stay(other);
        }
    }
}
