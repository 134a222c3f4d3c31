/*
 * Pins a player's rigidbody in place while any owner still holds a lease. Begin saves the original
 * constraints and position on the first hold, then adds position freezes and a lease per owner id.
 * Update drops expired leases, keeps the player's speed overridden to zero and releases the hold
 * when the controller is gone or the deadline passes. FixedUpdate puts the body back at the anchor
 * on every physics step.
 */
namespace TorraTix;

using System.Collections.Generic;
using UnityEngine;

internal sealed class PlayerFreeze : MonoBehaviour {
    private PlayerController controller;
    private Rigidbody body;
    private RigidbodyConstraints saved;
    private Vector3 anchor;
    private float until;
    private bool holding;
    private readonly Dictionary<int, float> leases = new Dictionary<int, float>();
    private readonly List<int> expired = new List<int>();

    internal void Begin(PlayerController player, float duration, int owner) {
        controller = player;
        if (!holding) {
            body = player.rb;
            // Without a rigidbody nothing is held and no lease is recorded.
            if (!body) return;
            saved = body.constraints;
            anchor = body.position;
            holding = true;
        }
        // A repeated Begin from the same owner replaces its lease, but until only grows here; e.g.
        // leases to 10 s then 5 s still hold until 10 s.
        leases[owner] = Time.time + duration;
        until = Mathf.Max(until, leases[owner]);
        body.linearVelocity = Vector3.zero;
        body.constraints |= RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
    }

    private void Update() {
        if (!holding) return;
        expired.Clear();
        foreach (KeyValuePair<int, float> lease in leases) if (lease.Value <= Time.time) expired.Add(lease.Key);
        foreach (int owner in expired) leases.Remove(owner);
        if (!controller || !body || !controller.isActiveAndEnabled) { Release(); return; }
        if (Time.time >= until) { Release(); return; }
        controller.OverrideSpeed(0f, 0.1f, 0f);
    }

    internal void ReleaseOwner(int owner) {
        leases.Remove(owner);
        // Recomputes until as the latest remaining lease, so the hold can end sooner.
        if (leases.Count == 0) { Release(); return; }
        until = 0f;
        foreach (KeyValuePair<int, float> lease in leases) until = Mathf.Max(until, lease.Value);
    }

    private void FixedUpdate() {
        if (!holding || !body) return;
        if (Time.time >= until) { Release(); return; }
        body.position = anchor;
        body.linearVelocity = Vector3.zero;
    }

    internal void Release() {
        // Keeps constraints other than position that were set during the hold, and restores only
        // the position freezes that existed before Begin.
        if (holding && body) body.constraints = (body.constraints & ~(RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ)) |
            (saved & (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ));
        holding = false;
        until = 0f;
        leases.Clear();
    }
    private void OnDisable() { Release(); }
    private void OnDestroy() { Release(); }
}
